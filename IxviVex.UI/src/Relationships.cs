/*
 * Looks up the contact-to-contact associations of an Act framework contact and filters them by the
 * RoleNameTwo field. Every public method asks the framework, reached through the ActLibrary given
 * at construction, for an association manager for the contact paired with itself, gets all
 * associations of that contact, then scans them in order. Each method matches roles in its own
 * way: relationshipExists needs exact equality, getRelatedContact accepts any substring, and the
 * two list methods accept the whole value or one entry of a comma-separated list. The library
 * reference is the only state the class keeps.
 */
using System;
using System.Collections.Generic;
using Act.Framework.Contacts;
using Act.Framework.Associations;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    public class Relationships
    {

        #region Private Properties
        /// <summary>
        /// Set once by the constructor and used by every method to reach the framework's
        /// association service.
        /// </summary>
        private ActLibrary al { get; }
        #endregion

        #region Constructor

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Relationships(ActLibrary actLibrary)
        {
            al = actLibrary;
        }
        #endregion

        #region Public Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool relationshipExists(Contact _Contact, string _Role)
        {
            bool found = false;
            // The cast throws InvalidCastException if the framework returns a different manager
            // type.
            AssociationManager associationManager = (AssociationManager)al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = associationManager.GetAssociations(_Contact);
            for (int i = 0; i < assocs.Length; i++)
            {
                bool _b_continue = false;
                Association _assoc = assocs[i];
                string rolename1 = _assoc.Fields[StandardField.RoleNameOne] as string;
                string rolename2 = _assoc.Fields[StandardField.RoleNameTwo] as string;
                // Plain string equality is ordinal and case-sensitive, so "Spouse" does not match
                // "spouse" or "Spouse,Partner".
                _b_continue = rolename2 == _Role;
                // Stops at the first match; an empty association array leaves found false.
                if (_b_continue) { found = true; break; }
            }
            return found;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Association[] getRelatedContacts(Contact _Contact)
        {
            AssociationManager associationManager = (AssociationManager)al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = associationManager.GetAssociations(_Contact);
            return assocs;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Contact getRelatedContact(Contact _Contact, string _Role2)
        {
            AssociationManager associationManager = (AssociationManager)al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = associationManager.GetAssociations(_Contact);
            Contact related = null;
            for (int i = 0; i < assocs.Length; i++)
            {
                Association _assoc = assocs[i];
                try
                {
                    // Contains matches any substring, so asking for "Parent" also matches
                    // "Grandparent"; the empty catch skips any association whose fields throw and
                    // keeps scanning the rest.
                    if (_assoc.Fields[StandardField.RoleNameTwo] != null && (_assoc.Fields[StandardField.RoleNameTwo].ToString().Contains(_Role2)))
                    {
                        // The as cast yields null when EntityTwo is not a Contact, and the break
                        // then returns that null even though a later association might have
                        // matched.
                        related = _assoc.EntityTwo as Contact;
                        break;
                    }
                } catch { }
            }
            return related;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Contact> getRelatedContacts(Contact _Contact, string _Role2)
        {
            List<Contact> relatedContacts = new List<Contact>();
            AssociationManager associationManager = (AssociationManager)al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = associationManager.GetAssociations(_Contact);
            foreach (Association _assoc in assocs)
            {
                // With _Role2 "Owner", the value "Owner" matches by equality, "Agent,Owner"
                // through ",Owner" and "Owner,Agent" through "Owner,", while "Co-Owner" does not
                // match; "Agent,Owners" still matches through ",Owner".
                if (_assoc.Fields[StandardField.RoleNameTwo] != null && ((_assoc.Fields[StandardField.RoleNameTwo].ToString() == _Role2) || (_assoc.Fields[StandardField.RoleNameTwo].ToString().Contains("," + _Role2)) || (_assoc.Fields[StandardField.RoleNameTwo].ToString().Contains(_Role2 + ","))))
                    relatedContacts.Add(_assoc.EntityTwo as Contact);
            }
            return relatedContacts;
        }

        /// <summary>
        /// return a list of the associations (so you can delete the association if needed), for quick processing
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Association> getRelationships(Contact _Contact, string _Role2)
        {
            // Returns the association objects rather than the contacts, using the same matching
            // rule as the list overload of getRelatedContacts.
            List<Association> found = new List<Association>();
            AssociationManager associationManager = (AssociationManager)al.actfwk.Associations.GetAssociationManager(_Contact, _Contact);
            Association[] assocs = associationManager.GetAssociations(_Contact);
            foreach (Association _assoc in assocs)
            {
                if (_assoc.Fields[StandardField.RoleNameTwo] != null && ((_assoc.Fields[StandardField.RoleNameTwo].ToString() == _Role2) || (_assoc.Fields[StandardField.RoleNameTwo].ToString().Contains("," + _Role2)) || (_assoc.Fields[StandardField.RoleNameTwo].ToString().Contains(_Role2 + ","))))
                    found.Add(_assoc);
            }
            return found;
        }
        #endregion

    }
}
