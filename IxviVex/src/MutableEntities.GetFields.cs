/*
 * Reads typed field values from Act framework mutable entities: contacts, companies, groups,
 * opportunities and opportunity products. The descriptor lookups switch on a record type, either
 * passed in or taken from the recordType field, and pick the matching framework manager. Typed
 * getters resolve a descriptor by name, read the raw value with its GetValue, and coerce that
 * value. Each getter accepts several stored representations and falls back to a default (false,
 * DateTime.MinValue, zero, Guid.Empty) or to null. Most non-nullable getters wrap their nullable
 * counterpart, while dates work the other way round.
 */
using Act.Framework;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
using System;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public partial class MutableEntities
	{
		[MethodImpl( MethodImplOptions.NoInlining )]
		MutableEntityFieldDescriptor[] getFieldDescriptors( RecordType type )
		{
			// Only these five record types map to a manager. Any other value reaches the null
			// return, so callers that use the array must handle null.
			switch ( type )
			{
				case RecordType.Contact: return actfwk.Contacts.GetContactFieldDescriptors();
				case RecordType.Company: return actfwk.Companies.GetCompanyFieldDescriptors();
				case RecordType.Group: return actfwk.Groups.GetGroupFieldDescriptors();
				// Opportunities have no type-specific descriptor method, so the manager is cast to
				// reach the generic parameterless overload.
				case RecordType.Opportunity: return (( MutableEntityManager )actfwk.Opportunities).GetMutableEntityFieldDescriptors();
				case RecordType.OpportunityProduct: return actfwk.Products.OpportunityProductManager.GetMutableEntityFieldDescriptors();
			}
			return null;
		}



		/// <summary>
		/// Helper function for working with mutable entities. Calls the desired entity's GetMutableEntityFieldDescriptors function, passing in list of FieldTypes 
		/// </summary>
		[MethodImpl( MethodImplOptions.NoInlining )]
		public MutableEntityFieldDescriptor[] getFieldDescriptors( FieldDataType[] fieldDataTypes )
		{
			// Unlike the overload above, this one switches on the recordType field and passes
			// fieldDataTypes to the manager, so the result is limited to fields of those data
			// types.
			switch ( recordType )
			{
				case RecordType.Contact: return actfwk.Contacts.GetContactFieldDescriptors( fieldDataTypes );
				case RecordType.Company: return actfwk.Companies.GetCompanyFieldDescriptors( fieldDataTypes );
				case RecordType.Group: return actfwk.Groups.GetMutableEntityFieldDescriptors( fieldDataTypes );
				case RecordType.Opportunity: return actfwk.Opportunities.GetMutableEntityFieldDescriptors( fieldDataTypes );
				case RecordType.OpportunityProduct: return actfwk.Products.OpportunityProductManager.GetMutableEntityFieldDescriptors( fieldDataTypes );
			}
			return null;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors()
		{
			switch ( recordType )
			{
				// The cast makes every branch call the base MutableEntityManager parameterless
				// overload, even for managers that expose type-specific methods.
				case RecordType.Contact: return (( MutableEntityManager )actfwk.Contacts).GetMutableEntityFieldDescriptors();
				case RecordType.Company: return (( MutableEntityManager )actfwk.Companies).GetMutableEntityFieldDescriptors();
				case RecordType.Group: return (( MutableEntityManager )actfwk.Groups).GetMutableEntityFieldDescriptors();
				case RecordType.Opportunity: return (( MutableEntityManager )actfwk.Opportunities).GetMutableEntityFieldDescriptors();
				case RecordType.OpportunityProduct: return (( MutableEntityManager )actfwk.Products.OpportunityProductManager).GetMutableEntityFieldDescriptors();
			}
			return null;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public MutableEntityFieldDescriptor getFieldDescriptor_ColumnName_StartsWith( string columnName )
		{
			MutableEntityFieldDescriptor[] descriptors = null;
			descriptors = getFieldDescriptors( recordType );

			// Returns the first descriptor, in array order, whose ColumnName begins with the given
			// text, ignoring case. For example, "cust" matches "CUST_Region" if it comes before
			// "CUST_Zone". Reaching the end of the loop throws instead of returning null.
			for ( int i = 0; i < descriptors.Length; i++ )
			{
				MutableEntityFieldDescriptor descriptor = descriptors[i];
				bool found = ( ( string )descriptor.ColumnName ).StartsWith( columnName, StringComparison.InvariantCultureIgnoreCase );
				if ( found ) return descriptor;
			}
			throw new Exception( $"Unable to find a field descriptor for field '{columnName}'" );
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public bool FieldExists( string fieldName )
		{
			// Any exception from the lookup is swallowed and reported as false, so this check
			// never throws.
			try
			{
				object o = getFieldDescriptor( fieldName );
				return o != null;
			} catch { return false; }
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public object getField( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			return fd.GetValue( entity );
		}


		[MethodImpl( MethodImplOptions.NoInlining )]
		public object getField( MutableEntity entity, string fieldName )
		{
			MutableEntityFieldDescriptor fd = getFieldDescriptor( entity, fieldName );
			return fd.GetValue( entity );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public bool getField_Bool( MutableEntity entity, string fieldName )
		{
			return this.getField_Bool( entity, getFieldDescriptor( entity, fieldName ) );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public bool getField_Bool( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			bool ret = false;
			// A null entity or descriptor yields false without reading anything.
			if ( entity != null && fd != null )
			{
				var obj = getField( entity, fd );
				// DBNull, as well as null, counts as unset and gives false.
				if ( obj != null && obj != DBNull.Value )
				{
					if ( obj is bool )
						ret = ( bool )obj;
					else if ( obj is string )
					{
						// bool.TryParse accepts "true" or "false" in any case. Other strings, such
						// as "Yes", are true only if they are in TrueValues, compared as given.
						if ( bool.TryParse( obj.ToString(), out bool b ) )
							ret = b;
						else
							ret = TrueValues.Contains( ( string )obj );
					}
					else if ( obj is int )
						ret = ( int )obj > 0;
					else if ( obj is decimal )
						ret = ( decimal )obj > decimal.Zero;
				}
			}
			return ret;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public string getField_Bool( MutableEntity entity, string fieldName, string trueValue, string falseValue )
		{
			// Maps the coerced boolean to caller-supplied display strings.
			return this.getField_Bool( entity, fieldName ) ? trueValue : falseValue;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public string getField_Bool( MutableEntity entity, MutableEntityFieldDescriptor fd, string trueValue, string falseValue )
		{
			return this.getField_Bool( entity, fd ) ? trueValue : falseValue;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public DateTime getField_DateTime( MutableEntity entity, string fieldName )
		{
			return this.getField_DateTime( entity, getFieldDescriptor( fieldName ) );
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		public DateTime getField_DateTime( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			// DateTime.MinValue is the sentinel for a missing, null or unparseable value.
			var ret = DateTime.MinValue;
			if ( entity != null && fd != null )
			{
				var obj = getField( entity, fd );
				if ( obj != null && obj != DBNull.Value )
				{
					// Strings are parsed with DateTime.TryParse under the current culture. Values
					// that are neither strings nor DateTime give MinValue.
					if ( obj.GetType() == typeof( string ) )
					{
						if ( DateTime.TryParse( obj.ToString(), out var dt ) )
							ret = dt;
					}
					else if ( obj is DateTime )
						ret = ( DateTime )obj;
				}
			}
			return ret;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public DateTime? getField_DateTimeN( MutableEntity entity, string fieldName )
		{
			return this.getField_DateTimeN( entity, this.getFieldDescriptor( fieldName ) );
		}


		[MethodImpl( MethodImplOptions.NoInlining )]
		public DateTime? getField_DateTimeN( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			var dt = getField_DateTime( entity, fd );
			// A stored value that really equals DateTime.MinValue also becomes null,
			// indistinguishable from a missing one.
			if ( dt == DateTime.MinValue ) return null;
			return dt;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public decimal getField_Decimal( MutableEntity entity, string fieldName )
		{
			return this.getField_Decimal( entity, this.getFieldDescriptor( entity, fieldName ) );
		}


		[MethodImpl( MethodImplOptions.NoInlining )]
		public decimal getField_Decimal( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			decimal ret = decimal.Zero;
			// A null from the nullable getter becomes zero, so a missing field and a stored 0 look
			// the same.
			var obj = getField_DecimalN( entity, fd );
			if ( obj.HasValue )
				ret = obj.Value;
			return ret;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public decimal? getField_DecimalN( MutableEntity entity, string fieldName )
		{
			var fd = getFieldDescriptor( entity, fieldName );
			return getField_DecimalN( entity, fd );
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public decimal? getField_DecimalN( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			if ( fd != null && entity != null )
			{
				// DBNull is not checked here, but it is not decimal, int or string, so it falls
				// through to null.
				object obj = fd.GetValue( entity );
				if ( obj != null )
				{
					// Ints widen exactly. Strings are parsed with decimal.TryParse under the
					// current culture, so "1,5" depends on the culture's separators.
					if ( obj is decimal )
						return ( decimal )obj;
					if ( obj is int )
						return ( decimal )( int )obj;
					if ( obj is string )
						if ( decimal.TryParse( ( string )obj, out decimal n ) )
							return n;
				}
			}
			return null;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public Guid getField_Guid( MutableEntity entity, string fieldName, string stringFormat = null )
		{
			Guid ret = Guid.Empty;
			// "Id", in any case, returns the entity's own ID without a descriptor lookup, so the
			// entity must be non-null on this path.
			if ( string.Equals( fieldName, "Id", StringComparison.CurrentCultureIgnoreCase ) )
			{
				ret = entity.ID;
			}
			else
			{
				ret = getField_Guid( entity, this.getFieldDescriptor( fieldName ), stringFormat );
			}
			return ret;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public Guid getField_Guid( MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null )
		{
			Guid ret = Guid.Empty;
			// The field is read as a string, formatted with stringFormat when one is given, and
			// then parsed.
			var o = getField_StringN( entity, fd, stringFormat );
			if ( o != null )
			{
				// A malformed string gives Guid.Empty, the same result as a missing value.
				try
				{
					ret = new Guid( o );
				} catch
				{
					ret = Guid.Empty;
				}
			}
			return ret;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public int getField_Int( MutableEntity entity, string fieldName )
		{
			return this.getField_Int( entity, getFieldDescriptor( fieldName ) );
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public int getField_Int( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			int ret = 0;
			// A null from the nullable getter becomes 0.
			var obj = getField_IntN( entity, fd );
			if ( obj.HasValue )
				ret = obj.Value;
			return ret;
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public int? getField_IntN( MutableEntity entity, string fieldName )
		{
			return this.getField_IntN( entity, getFieldDescriptor( fieldName ) );
		}



		[MethodImpl( MethodImplOptions.NoInlining )]
		public int? getField_IntN( MutableEntity entity, MutableEntityFieldDescriptor fd )
		{
			if ( fd != null && entity != null )
			{
				object obj = fd.GetValue( entity );
				if ( obj != null )
				{
					// Decimals go through Convert.ToInt32, which rounds half to even: 2.5 gives 2
					// and 3.5 gives 4. Values outside the int range throw OverflowException.
					// Strings must parse as whole numbers, so "2.5" gives null.
					if ( obj is int )
						return ( int )obj;
					else if ( obj is decimal )
						return Convert.ToInt32( ( decimal )obj );
					else if ( obj is string )
						if ( int.TryParse( ( string )obj, out int n ) )
							return n;
				}
			}
			return null;
		}
	}
}
