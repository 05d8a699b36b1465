/*
 * Wraps the Act framework's history API for creating, finding, classifying and formatting history
 * records. Every creation path ends in NewHistory, which can attach a file, link the record to
 * contacts, companies, groups and opportunities, and then calls Update on it. The Get…Histories
 * methods build one set of filters (history types joined by OR, an exact Regarding match, a
 * CreateDate range) and return matches sorted newest first. The library-document helpers run those
 * queries with the type resolved from HistoryResult_LibraryDocument and then match attachment
 * names. All members share the _actFramework instance, except getHistory_ByID, which goes through
 * act.actfwk.
 */
#region "Imports
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.Exceptions;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.SupplementalFiles;
using Act.Shared;
using Act.Shared.Collections;
using IxviVex;
using ContactSync;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Convert = System.Convert;
#endregion

namespace IxviVex {
    public partial class Histories {
        /// <summary>
        /// Framework handle used by every query and creation call in this part of the class;
        /// nothing here assigns it, so it has to be set before any method runs.
        /// </summary>
        private readonly ActFramework _actFramework;

        /// <summary>
        /// Only getHistory_ByID reads this, through act.actfwk; every other member uses
        /// _actFramework.
        /// </summary>
        public ActLibrary act { get; private set; }
        /// <summary>
        /// Creates one history, saves it and returns it; the four list parameters choose which
        /// records it is linked to, and each may be null.
        /// </summary>
        public History NewHistory(HistoryType _HistoryType, DateTime? _StartTime = null, double _DurationMinutes = 0, string _Regarding = "", string _Details = "", bool _IsPrivate = false, string _AttachmentFilename = null, bool _AttachAsShortcut = false, ContactList _Contacts = null, CompanyList _Companies = null, GroupList _Groups = null, OpportunityList _Opportunities = null, Guid? _RecordManagerID = null) {
            // The file is checked before anything is created, so a missing attachment throws
            // FileNotFoundException and no attachment or history is left behind.
            if (!string.IsNullOrEmpty(_AttachmentFilename))
                if (!File.Exists(_AttachmentFilename))
                    throw new FileNotFoundException(_AttachmentFilename);
            // A null start means the current local time, so the end time below is measured from
            // that moment.
            if (_StartTime == null)
                _StartTime = DateTime.Now;

            Attachment a = null;
            if (!string.IsNullOrEmpty(_AttachmentFilename)) {
                // Only the file's name, with no directory, is passed as the attachment's display
                // name.
                var f = new FileInfo(_AttachmentFilename);
                // The shortcut flag chooses CreateShortcutAttachment over CreateAttachment; both
                // get the same path and display name.
                if (_AttachAsShortcut)
                    a = _actFramework.SupplementalFileManager.CreateShortcutAttachment(AttachmentMate.HistoryAttachment, _AttachmentFilename, f.Name, false);
                else
                    a = _actFramework.SupplementalFileManager.CreateAttachment(AttachmentMate.HistoryAttachment, _AttachmentFilename, f.Name, false);
            }

            // The end time is the start plus _DurationMinutes. For example, a 09:00 start with 30
            // minutes gives 09:30, and the default 0 makes start and end equal. The current user
            // is passed as the creator, and also as record manager unless _RecordManagerID is
            // given.
            var h = _actFramework.Histories.CreateHistory(
                _Contacts,
                _Groups,
                _Companies,
                _Opportunities,
                Guid.Empty,
                _HistoryType,
                _IsPrivate,
                _StartTime.Value,
                _StartTime.Value.AddMinutes(_DurationMinutes),
                _Regarding,
                _Details,
                a,
                _actFramework.CurrentUser.ID,
                _RecordManagerID != null ? _RecordManagerID.Value : _actFramework.CurrentUser.ID
                );
            // Update is called here, so callers get a history that has already been saved and
            // don't have to save it themselves.
            h.Update();
            return h;
        }
        /// <summary>
        /// Adds a history for one contact unless a history of the same type and the same Regarding
        /// already exists for that calendar day; in that case it returns null.
        /// </summary>
        public History NewHistory_DailyLimit(int _DailyLimit, HistoryType _HistoryType, DateTime _StartTime, double _DurationMinutes = 0, string _Regarding = "", string _Details = "", bool _IsPrivate = false, string _AttachmentFilename = null, bool _AttachAsShortcut = false, Contact _Contact = null, Guid? _RecordManagerID = null) {
            // The window runs from midnight of _StartTime's date to the next midnight, so a 14:30
            // start checks the whole day. Matching is on CreateDate, not on the history's start
            // time, and Regarding must be equal exactly, so an empty string only matches an empty
            // Regarding.
            var c = GetContactHistories(_Contact, new List<HistoryType> { _HistoryType }, _Regarding, _StartTime.Date, _StartTime.Date.AddDays(1));

            //If we've already got a histories, ignore
            if (c != null && c.Count > 0)
                return null;

            // The single contact is turned into a ContactList because NewHistory only links
            // through lists; company, group and opportunity links are left null.
            return NewHistory(_HistoryType, _StartTime, _DurationMinutes, _Regarding, _Details, _IsPrivate, _AttachmentFilename, _AttachAsShortcut, _actFramework.Contacts.GetContactAsContactList(_Contact), null, null, null, _RecordManagerID);
        }
        /// <summary>
        /// The framework's result is cast directly to HistoryList, so any other type throws
        /// InvalidCastException instead of returning null.
        /// </summary>
        public HistoryList GetHistory(Activity _Activity) => (HistoryList)_actFramework.Histories.GetHistories(_Activity);
        /// <summary>
        /// Every filter is optional. With only a contact, all of its histories come back, newest
        /// first by CreateDate.
        /// </summary>
        public HistoryList GetContactHistories(Contact _Contact, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            var sc = new[]
                     {
                         new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending)
                     };

            // Top-level criteria; each block below adds at most one entry.
            var fc = new List<IFilterCriteria>();

            // Each history type gets its own single-value In criterion, and they are wrapped in
            // one OR clause so that a history of any listed type matches.
            var fc2 = new List<IFilterCriteria>();
            if (_Historytypes != null && _Historytypes.Count > 0)
                foreach (var h in _Historytypes)
                    fc2.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new[] { h.HistoryTypeId }));
            if (fc2.Count > 0)
                fc.Add(new FilterClause(fc2.ToArray(), FilterClause.LogicalConnector.OR));

            // Null skips the Regarding filter, but an empty string still filters on equality with
            // "".
            if (_Regarding != null)
                fc.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.EqualTo, _Regarding));

            // The date filter is added only when both bounds are present; one bound on its own is
            // ignored.
            if (_FromDate.HasValue && _ToDate.HasValue)
                fc.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            return _actFramework.Histories.GetHistories(sc, _Contact, fc.ToArray(), false);
        }
        /// <summary>
        /// Unlike the contact and opportunity versions, this returns null without any query when no
        /// history types are given. Callers must pass at least one type to get a list back.
        /// </summary>
        public HistoryList GetCompanyHistories(Company _Company, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            var sc = new[]
                     {
                         new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending)
                     };

            // Every filter is built inside this block, so the Regarding and date arguments only
            // count when types are also given.
            if (_Historytypes != null && _Historytypes.Count > 0) {
                var fc = new List<IFilterCriteria>();

                var fc2 = new List<IFilterCriteria>();
                foreach (var h in _Historytypes) {
                    fc2.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new[] { h.HistoryTypeId }));
                }
                // This check always passes here, because the outer condition guarantees at least
                // one type.
                if (fc2.Count > 0)
                    fc.Add(new FilterClause(fc2.ToArray(), FilterClause.LogicalConnector.OR));

                if (_Regarding != null)
                    fc.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.EqualTo, _Regarding));

                if (_FromDate.HasValue && _ToDate.HasValue)
                    fc.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

                // _AggregationsType goes to the framework unchanged; this overload also takes the
                // company.
                return _actFramework.Histories.GetHistories(sc, _Company, _AggregationsType, fc.ToArray(), false);
            }
            return null;
        }
        /// <summary>
        /// Behaves like GetCompanyHistories but queries a group. It also returns null without any
        /// query when no history types are given.
        /// </summary>
        public HistoryList GetGroupHistories(Group _Group, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            var sc = new[]
                     {
                         new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending)
                     };

            // The Regarding and date filters are only built inside this block, so they are ignored
            // when no types are given.
            if (_Historytypes != null && _Historytypes.Count > 0) {
                var fc = new List<IFilterCriteria>();

                var fc2 = new List<IFilterCriteria>();
                foreach (var h in _Historytypes) {
                    fc2.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new[] { h.HistoryTypeId }));
                }
                if (fc2.Count > 0)
                    fc.Add(new FilterClause(fc2.ToArray(), FilterClause.LogicalConnector.OR));
                if (_Regarding != null)
                    fc.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.EqualTo, _Regarding));
                if (_FromDate.HasValue && _ToDate.HasValue)
                    fc.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

                // The group and _AggregationsType go straight to the framework query along with
                // the sort order and filters.
                return _actFramework.Histories.GetHistories(sc, _Group, _AggregationsType, fc.ToArray(), false);
            }
            return null;
        }
        /// <summary>
        /// Unlike the company and group versions, this always runs a query. The type filter is
        /// optional, and Regarding and dates apply on their own.
        /// </summary>
        public HistoryList GetOpportunityHistories(Opportunity _Opportunity, AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            var sc = new[]
                     {
                         new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending)
                     };

            // Created outside the type check so the Regarding and date filters can be added even
            // when no types are given.
            var fc = new List<IFilterCriteria>();

            if (_Historytypes != null && _Historytypes.Count > 0) {
                var fc2 = new List<IFilterCriteria>();
                foreach (var h in _Historytypes) {
                    fc2.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new[] { h.HistoryTypeId }));
                }
                if (fc2.Count > 0)
                    fc.Add(new FilterClause(fc2.ToArray(), FilterClause.LogicalConnector.OR));
            }

            if (_Regarding != null)
                fc.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.EqualTo, _Regarding));

            if (_FromDate.HasValue && _ToDate.HasValue)
                fc.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            // _AggregationsType is accepted but not forwarded; this framework overload receives
            // only the sort, the opportunity and the filters.
            return _actFramework.Histories.GetHistories(sc, _Opportunity, fc.ToArray(), false);
        }
        /// <summary>
        /// Passes the method name "GetHistory" and the ID to Reflection.invokeMethod on
        /// act.actfwk.Histories. The `as` cast gives null for any result that isn't a History.
        /// </summary>
        public History getHistory_ByID(Guid _HistoryID) => Reflection.invokeMethod(act.actfwk.Histories, "GetHistory", new object[] { _HistoryID }) as History;
        /// <summary>
        /// Looked up again on every read, through GetHistoryType with
        /// HistoryResult_LibraryDocument.
        /// </summary>
        public HistoryType libraryDocumentHistoryType => GetHistoryType(HistoryResult_LibraryDocument);
        /// <summary>
        /// True when the history has type ID 57, 58, 59, 60, 61 or 66, or has ID 3 and at least one
        /// linked opportunity. The ID-only checks run before the one that reads OpportunityList.
        /// </summary>
        public bool isStandardOpportunityHistory(History history) {
            if (isOpportunityStatusChange(history) || isOpportunityStageChangeOrNewOpportunity(history))
                return true;

            if (isOpportunityFieldChange(history))
                return true;

            return false;
        }
        /// <summary>
        /// All three conditions are required: a non-null opportunity list, at least one entry, and
        /// type ID 3. An ID-3 history with no opportunities returns false.
        /// </summary>
        public bool isOpportunityFieldChange(History _History) {
            if (_History.OpportunityList != null && _History.OpportunityList.Count > 0 && _History.HistoryTypeID == 3)
                return true;

            return false;
        }
        /// <summary>
        /// Matches type IDs 61 and 59 only; isOpportunityStageChange below accepts only 61.
        /// </summary>
        public bool isOpportunityStageChangeOrNewOpportunity(History _History) {
            if (_History.HistoryTypeID == 61 || _History.HistoryTypeID == 59)
                return true;
            return false;
        }
        public bool isOpportunityStageChange(History _History) {
            if (_History.HistoryTypeID == 61)
                return true;
            return false;
        }
        /// <summary>
        /// Matches IDs 60, 58, 57 and 66, and not 59. isOpportunityStatusChangeOrNewOpportunity
        /// accepts this same set plus 59.
        /// </summary>
        public bool isOpportunityStatusChange(History _History) {
            if (_History.HistoryTypeID == 60)
                return true;
            if (_History.HistoryTypeID == 58)
                return true;
            if (_History.HistoryTypeID == 57)
                return true;
            if (_History.HistoryTypeID == 66)
                return true;
            return false;
        }
        /// <summary>
        /// Same IDs as isOpportunityStatusChange with 59 added: 59, 58, 60, 57 and 66.
        /// </summary>
        public bool isOpportunityStatusChangeOrNewOpportunity(History _History) {
            if (_History.HistoryTypeID == 59)
                return true;
            if (_History.HistoryTypeID == 58)
                return true;
            if (_History.HistoryTypeID == 60)
                return true;
            if (_History.HistoryTypeID == 57)
                return true;
            if (_History.HistoryTypeID == 66)
                return true;
            return false;
        }
        /// <summary>
        /// Matches ID 59 only. That ID is also accepted by isOpportunityStageChangeOrNewOpportunity
        /// and isOpportunityStatusChangeOrNewOpportunity.
        /// </summary>
        public bool isNewOpportunity(History _History) {
            if (_History.HistoryTypeID == 59)
                return true;
            return false;
        }
        /// <summary>
        /// Matches type ID 18 only.
        /// </summary>
        public bool isAccessChanged(History _History) {
            if (_History.HistoryTypeID == 18)
                return true;
            return false;
        }
        /// <summary>
        /// Resolves a history type from its result name. The library-document helpers use this with
        /// HistoryResult_LibraryDocument.
        /// </summary>
        public HistoryType GetHistoryType(string _HistoryResult) => _actFramework.Histories.GetHistoryType(_HistoryResult);
        /// <summary>
        /// Returns the first history type of the activity type whose name equals _Result ignoring
        /// case, or null if none does. _Result must not be null, since ToLower is called on it.
        /// </summary>
        public HistoryType GetHistoryType(ActivityType _ActivityType, string _Result) {
            // The two booleans are passed on as given. The default, completed and not-completed
            // lookups below use a two-argument overload instead.
            var atArray = _actFramework.Histories.GetHistoryTypes(_ActivityType, true, false);
            for (var ai = 0; ai < atArray.Length; ai++) {
                var at = atArray[ai];
                if (at.Name.ToLower() == _Result.ToLower())
                    return at;
            }
            return null;
        }
        /// <summary>
        /// Resolves the standard type to an ActivityType first; if that gives null, the overload
        /// below returns null.
        /// </summary>
        public HistoryType GetDefaultHistoryType(StandardActivityType _StandardType) => GetDefaultHistoryType(_actFramework.Activities.GetActivityType(_StandardType));
        /// <summary>
        /// Returns the first type flagged IsDefault, in the order the framework returns them, or
        /// null if there is no activity type or none is flagged.
        /// </summary>
        public HistoryType GetDefaultHistoryType(ActivityType _ActivityType) {
            if (_ActivityType == null)
                return null;
            var htArray = _actFramework.Histories.GetHistoryTypes(_ActivityType, true);
            for (var htI = 0; htI < htArray.Length; htI++) {
                var ht = htArray[htI];
                if (ht.IsDefault)
                    return ht;
            }
            return null;
        }
        /// <summary>
        /// Picks the first history type whose ClearType is CompletesActivity; null when none
        /// qualifies or the activity type is null.
        /// </summary>
        public HistoryType GetCompletedHistoryType(ActivityType _ActivityType) {
            if (_ActivityType == null)
                return null;
            var htArray = _actFramework.Histories.GetHistoryTypes(_ActivityType, true);
            for (var htI = 0; htI < htArray.Length; htI++) {
                var ht = htArray[htI];
                if (ht.ClearType == HistoryClearType.CompletesActivity)
                    return ht;
            }
            return null;
        }
        /// <summary>
        /// Mirror of GetCompletedHistoryType, matching DoesNotCompleteActivity instead.
        /// </summary>
        public HistoryType GetNotCompletedHistoryType(ActivityType _ActivityType) {
            if (_ActivityType == null)
                return null;
            var htArray = _actFramework.Histories.GetHistoryTypes(_ActivityType, true);
            for (var htI = 0; htI < htArray.Length; htI++) {
                var ht = htArray[htI];
                if (ht.ClearType == HistoryClearType.DoesNotCompleteActivity)
                    return ht;
            }
            return null;
        }
        /// <summary>
        /// Finds a library-document history for a contact by attachment file name. Base name and
        /// extension are compared separately, and the extension must always match ignoring case.
        /// The first match in newest-first order wins.
        /// </summary>
        public History GetLibraryDocument(Contact _Contact, string _Filename, bool endsWith = false, bool contains = false) {
            var a = GetContactHistories(_Contact, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
            if (a != null)
                if (a.Count > 0) {
                    // The directory part of _Filename is dropped here, so only the name and
                    // extension take part.
                    var basefilename = Path.GetFileNameWithoutExtension(_Filename);
                    var extension = Path.GetExtension(_Filename);
                    foreach (History h in a) {
                        if (h.HasAttachment) {
                            if (!string.IsNullOrWhiteSpace(h.AttachmentFileName)) {
                                var attachedfilename = Path.GetFileNameWithoutExtension(h.AttachmentFileName);
                                var attachedExtension = Path.GetExtension(h.AttachmentFileName);
                                // With contains set, the attached base name only has to include
                                // the requested one, ignoring case. For example, "Quote" matches
                                // "Final_Quote_v2" when both extensions are ".pdf".
                                if (contains && attachedfilename.ToUpper().Contains(basefilename.ToUpper()) && attachedExtension.Equals(extension, StringComparison.OrdinalIgnoreCase))
                                    return h;
                                // Unlike the contains test, this suffix test is case-sensitive,
                                // because EndsWith is called without a comparison type.
                                if (endsWith && attachedfilename.EndsWith(basefilename) && attachedExtension.Equals(extension, StringComparison.OrdinalIgnoreCase))
                                    return h;
                                // The exact-name test runs whenever endsWith is false, so with
                                // contains set it still catches an exact match that failed the
                                // contains test.
                                if (!endsWith && attachedfilename.Equals(basefilename, StringComparison.OrdinalIgnoreCase) && attachedExtension.Equals(extension, StringComparison.OrdinalIgnoreCase))
                                    return h;
                            }
                        }
                    }
                    return null;
                }
            return null;
        }
        /// <summary>
        /// Group version. It compares against AttachmentDisplayName rather than AttachmentFileName,
        /// and always uses AggregationType.Full.
        /// </summary>
        public History GetLibraryDocument(Group _Group, string _Filename, bool endsWith = false, bool contains = false) {
            var a = GetGroupHistories(_Group, AggregationType.Full, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
            if (a != null)
                if (a.Count > 0) {
                    // Only the name and extension of _Filename are kept for the endsWith and exact
                    // tests.
                    var filename = Path.GetFileName(_Filename);
                    foreach (History h in a) {
                        if (h.HasAttachment) {
                            if (!string.IsNullOrWhiteSpace(h.AttachmentDisplayName)) {
                                if (contains) {
                                    // Lower-cased base name and extension. For example,
                                    // "Report.DOCX" matches a display name such as "q1
                                    // report.docx", which contains "report" and ends with ".docx".
                                    var basefilenameLower = Path.GetFileNameWithoutExtension(_Filename).ToLower();
                                    var ext = Path.GetExtension(_Filename).ToLower();
                                    var displayLower = h.AttachmentDisplayName.ToLower();
                                    if (displayLower.Contains(basefilenameLower) && displayLower.EndsWith(ext))
                                        return h;
                                }
                                if (endsWith) {
                                    // Compares against the full name including the extension, with
                                    // the default case-sensitive comparison.
                                    if (h.AttachmentDisplayName.EndsWith(filename))
                                        return h;
                                } else {
                                    // Plain == is an ordinal, case-sensitive equality, so
                                    // "report.docx" does not match "Report.docx".
                                    if (h.AttachmentDisplayName == filename)
                                        return h;
                                }
                            }
                        }
                    }
                }
            return null;
        }
        /// <summary>
        /// Opportunity version. It needs AttachmentFileName to equal _Filename exactly, with case
        /// and any directory part included, and returns the first match.
        /// </summary>
        public History GetLibraryDocument(Opportunity _Opportunity, string _Filename, AggregationType _AggregationType = AggregationType.Full) {
            var a = GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
            if (a != null)
                if (a.Count > 0) {
                    // Walks the list with its enumerator. Each item is cast with `as`, so an item
                    // that isn't a History would be null when HasAttachment is read.
                    var Templates = a.GetEnumerator();
                    while (Templates.MoveNext()) {
                        History h = Templates.Current as History;
                        if (h.HasAttachment)
                            if (h.AttachmentFileName == _Filename)
                                return h;
                    }
                }
            return null;
        }
        /// <summary>
        /// All library-document histories of the contact, newest first.
        /// </summary>
        public HistoryList GetLibraryDocuments(Contact _Contact) => GetContactHistories(_Contact, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
        /// <summary>
        /// Company lookups go through GetCompanyHistories. Since a type list is always passed here,
        /// that method does not take its no-types path that returns null.
        /// </summary>
        public HistoryList GetLibraryDocuments(Company _Group, AggregationType _AggregationType = AggregationType.Full) => GetCompanyHistories(_Group, _AggregationType, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
        public HistoryList GetLibraryDocuments(Group _Group, AggregationType _AggregationType = AggregationType.Full) => GetGroupHistories(_Group, _AggregationType, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
        public HistoryList GetLibraryDocuments(Opportunity _Opportunity, AggregationType _AggregationType = AggregationType.Full) => GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType> { GetHistoryType(HistoryResult_LibraryDocument) });
        /// <summary>
        /// Each non-null entity is wrapped in a one-item list, and null entities leave that link
        /// empty. The result is a library document starting now with zero duration, empty details
        /// and not private.
        /// </summary>
        public History NewLibraryDocument(Contact _Contact, Company _Company, Group _Group, Opportunity _Opportunity, string _AttachmentFilename, bool _AttachAsShortcut, bool _DeleteFileAfterwards = false, string regarding = "") {
            var h = NewHistory(
                GetHistoryType(HistoryResult_LibraryDocument),
                DateTime.Now,
                0,
                regarding,
                "",
                false,
                _AttachmentFilename,
                _AttachAsShortcut,
                _Contact == null ? null : _actFramework.Contacts.GetContactAsContactList(_Contact),
                _Company == null ? null : _actFramework.Companies.GetCompanyAsCompanyList(_Company),
                _Group == null ? null : _actFramework.Groups.GetGroupAsGroupList(_Group),
                _Opportunity == null ? null : _actFramework.Opportunities.GetOpportunityAsOpportunityList(_Opportunity)
                );
            // The source file is deleted only for a full attachment, never for a shortcut. Any
            // delete failure is swallowed, so the history already created is still returned.
            if (_DeleteFileAfterwards && !_AttachAsShortcut)
                try {
                    File.Delete(_AttachmentFilename);
                } catch { }
            return h;
        }
        /// <summary>
        /// Links the document to the single entity and to the list its runtime type matches. An
        /// entity of another type gives a history with no links, and a null entity returns null
        /// without creating anything.
        /// </summary>
        public History NewLibraryDocument(MutableEntity entity, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false) {
            History output = null;
            if (entity != null) {
                var h = NewHistory(
                    GetHistoryType(HistoryResult_LibraryDocument),
                    DateTime.Now,
                    0,
                    "",
                    "",
                    false,
                    attachmentFilename,
                    attachAsShortcut,
                    entity is Contact ? _actFramework.Contacts.GetContactAsContactList(entity as Contact) : null,
                    entity is Company ? _actFramework.Companies.GetCompanyAsCompanyList(entity as Company) : null,
                    entity is Group ? _actFramework.Groups.GetGroupAsGroupList(entity as Group) : null,
                    entity is Opportunity ? _actFramework.Opportunities.GetOpportunityAsOpportunityList(entity as Opportunity) : null
                    );
                // Same delete rule as the overload above; it runs only after NewHistory has
                // returned, so a missing file has already thrown before this point.
                if (!attachAsShortcut && deleteFileAfterAttaching)
                    try {
                        File.Delete(attachmentFilename);
                    } catch { }
                output = h;
            }
            return output;
        }
        /// <summary>
        /// The list's runtime type decides which link parameter gets it; the other three stay null.
        /// </summary>
        public History NewLibraryDocument(MutableEntityList entities, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false) {
            History output = null;
            if (entities != null) {
                var h = NewHistory(
                    GetHistoryType(HistoryResult_LibraryDocument),
                    DateTime.Now,
                    0,
                    "",
                    "",
                    false,
                    attachmentFilename,
                    attachAsShortcut,
                    entities is ContactList ? entities as ContactList : null,
                    entities is CompanyList ? entities as CompanyList : null,
                    entities is GroupList ? entities as GroupList : null,
                    entities is OpportunityList ? entities as OpportunityList : null
                    );
                // Delete only a fully attached file, and ignore errors so that h is still
                // returned.
                if (!attachAsShortcut && deleteFileAfterAttaching)
                    try {
                        File.Delete(attachmentFilename);
                    } catch { }
                // output stays null only when entities was null; otherwise it is the history
                // NewHistory created.
                output = h;
            }
            return output;
        }

        /// <summary>
        /// Formats one history field as text. Cases are tried in order, so the _lookups names come
        /// before the literal names, and any unknown name returns an empty string.
        /// </summary>
        public string GetField_String(History history, string fieldName) {
            string a = "";
            switch (fieldName) {
                // The case guards compare against values from _lookups at run time. If one of them
                // equals a literal name below, such as "Duration", this earlier case wins.
                case var s when s == _lookups.history_EditDate:
                    {
                        var b = history.EditDate;
                        a = b.ToShortDateString();
                    }
                    break;
                // The _lookups start-time name gives the date, while the literal "Start Time"
                // below gives the time.
                case var s1 when s1 == _lookups.history_StartTime:
                    {
                        var b = history.StartTime;
                        a = b.ToShortDateString();
                    }
                    break;
                // The _lookups end-time name gives the date; the literal "End Time" case gives the
                // time.
                case var s2 when s2 == _lookups.history_EndTime:
                    {
                        var b = history.EndTime;
                        a = b.ToShortDateString();
                    }
                    break;
                // Duration is returned as it is stored, with no formatting.
                case var s8 when s8 == _lookups.history_Duration:
                    a = (history.Duration);
                    break;
                // Gives the activity type's name. "Result Display" below gives the history type's
                // own name instead.
                case var s11 when s11 == _lookups.history_HistoryType:
                    a = history.HistoryType.ActivityTypeName;
                    break;
                case "Regarding":
                    {
                        a = history.Regarding;
                        break;
                    }
                case "Details":
                    {
                        a = history.Details;
                        break;
                    }
                case "Duration":
                    {
                        a = history.Duration;
                        break;
                    }
                // Short time only, such as "2:30 PM" in an en-US culture; the date is dropped.
                case "End Time":
                    {
                        var r = history.EndTime;
                        a = r.ToShortTimeString();
                        break;
                    }
                // Time part only, in the current culture's short time format.
                case "Start Time":
                    {
                        var r = history.StartTime;
                        a = r.ToShortTimeString();
                        break;
                    }
                // Date part only; CreateDate is the same field the query methods sort and filter
                // on.
                case "Create Date":
                    {
                        var r = history.CreateDate;
                        a = r.ToShortDateString();
                        break;
                    }
                case "Result Display":
                    {
                        a = (history.HistoryType.Name);
                        break;
                    }
                // Gives the record manager's user name, which NewHistory sets to the current user
                // unless another ID is given.
                case "Record Manager":
                    {
                        a = (history.ManageUserName);
                        break;
                    }
            }
            return a;
        }
    }
}
