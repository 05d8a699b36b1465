/*
 * Fetches a contact's associations from the Act framework's association manager and filters them
 * by the role text in each association's RelationToContactTwo field. Every query fetches a fresh
 * association list, and the instance keeps only the library handle given to the constructor. The
 * methods differ in how a role matches (exact, substring, or exact plus bounded by looked-up
 * strings) and in what they return: a flag, one contact, a list of contacts or a list of
 * associations.
 */
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Associations;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using static eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL;

namespace IxviVex
{
    public class Relationships
    {
        /// <summary>
        /// Library handle, set once in the constructor; every lookup reaches the association
        /// manager through its actfwk member.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ActLibrary fi;
        ActLibrary al
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return fi; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Relationships(ActLibrary actLibrary)
        {
            fi = actLibrary;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool relationshipExists(Contact _Contact, string _Role)
        {
            AssociationManager am = null;
            Association[] assocs = null;
            bool relationshipExists_ = false;

            am = this.al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            assocs = (Association[])am.GetAssociations(_Contact);

            foreach (Association association in assocs)
            {
                // The as-cast yields null for a non-string value, so with a null _Role an
                // association that has no role, or a non-string one, also counts as a match.
                string Role_ = association.Fields[StandardField.RelationToContactTwo] as string;
                if (Role_ == _Role)
                {
                    relationshipExists_ = true;
                    break;
                }
            }

            return relationshipExists_;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Association[] getRelatedContacts(Contact _Contact)
        {
            AssociationManager am = null;
            Association[] assocs = null;

            am = this.al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            // Returns every association of the contact, unfiltered.
            assocs = (Association[])am.GetAssociations(_Contact);

            return assocs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Contact getRelatedContact(Contact _Contact, string _Role2)
        {
            AssociationManager am = null;
            Association[] assocs = null;
            Contact related = null;

            am = this.al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            assocs = (Association[])am.GetAssociations(_Contact);

            foreach (Association assoc in assocs)
            {
                // An exception from one association is swallowed, and the loop moves on to the
                // next.
                try
                {
                    // Substring match: a role of Manager also matches Assistant Manager. The first
                    // hit wins, and null is returned when nothing matches.
                    if ((assoc.Fields[StandardField.RelationToContactTwo] != null) && (assoc.Fields[StandardField.RelationToContactTwo].ToString().Contains(_Role2)))
                    {
                        related = assoc.EntityTwo as Contact;
                        break;
                    }
                }
                catch
                {
                }
            }

            return related;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Contact> getRelatedContacts(Contact _Contact, string _Role2)
        {
            List<Contact> related = new List<Contact>();

            AssociationManager am = this.al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = am.GetAssociations(_Contact);

            foreach (Association assoc in assocs)
            {
                // Matches the exact role, or the role with one looked-up string before it or
                // another after it, which is narrower than the plain substring test in
                // getRelatedContact; an EntityTwo that is not a Contact adds null.
                if ((assoc.Fields[StandardField.RelationToContactTwo] != null) && ((assoc.Fields[StandardField.RelationToContactTwo].ToString() == _Role2) || (assoc.Fields[StandardField.RelationToContactTwo].ToString().Contains(e6ehhpDAp(11608) + _Role2)) || (assoc.Fields[StandardField.RelationToContactTwo].ToString().Contains(_Role2 + e6ehhpDAp(11614)))))
                {
                    related.Add(assoc.EntityTwo as Contact);
                }
            }

            return related;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Association> getRelationships(Contact _Contact, string _Role2)
        {
            List<Association> related = new List<Association>();

            AssociationManager am = this.al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = am.GetAssociations(_Contact);

            foreach (Association assoc in assocs)
            {
                // Same matching rule as getRelatedContacts(Contact, string), but it keeps the
                // associations themselves so callers can read their fields.
                if ((assoc.Fields[StandardField.RelationToContactTwo] != null) && ((assoc.Fields[StandardField.RelationToContactTwo].ToString() == _Role2) || (assoc.Fields[StandardField.RelationToContactTwo].ToString().Contains(e6ehhpDAp(11620) + _Role2)) || (assoc.Fields[StandardField.RelationToContactTwo].ToString().Contains(_Role2 + e6ehhpDAp(11626)))))
                {
                    related.Add(assoc);
                }
            }

            return related;
        }
    }
}
