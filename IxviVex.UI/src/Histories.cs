/*
 * Wraps the framework's history manager so callers can create history records, find them by linked
 * record, and sort them into kinds. Creation goes through NewHistory, which checks and attaches
 * any file, fills in default times and users, and saves the record. The NewLibraryDocument
 * overloads and the daily-limit variant add their own checks and then delegate to it. The
 * Get*Histories methods build a newest-first query from optional type, regarding-text and date
 * filters; the GetLibraryDocument methods run that query and then match attachment names in
 * memory. No state is kept beyond the framework reference taken at construction.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Histories;
using Act.Framework.SupplementalFiles;
using Act.Framework.Contacts;
using Act.Framework.Companies;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;

namespace IxviVex {
    public class Histories {
        public ActLibrary act { get; private set; }
        /// <summary>
        /// Taken from the library once, in the constructor, and used for every framework call in
        /// this class.
        /// </summary>
        private ActFramework actfwk;

        /// <summary>
        /// Both references are read here, so the library must already hold its framework instance
        /// when this is constructed.
        /// </summary>
        public Histories(ActLibrary _ActLibrary) {
            act = _ActLibrary;
            actfwk = act.actfwk;
        }

        /// <summary>
        /// Returns the created history after it has been saved. Linked record lists may be null;
        /// the history is created with whichever of them are supplied.
        /// </summary>
        public History NewHistory(HistoryType _HistoryType, DateTime? _StartTime = null,
                double _DurationMinutes = 0, string _Regarding = "", string _Details = "",
                bool _IsPrivate = false,
                string _AttachmentFilename = null, bool _AttachAsShortcut = false,
                ContactList _Contacts = null, CompanyList _Companies = null, GroupList _Groups = null, OpportunityList _Opportunities = null,
                Guid? _RecordManagerID = null) {
            // The file is checked before any attachment or history object is built, so a missing
            // file throws FileNotFoundException and creates nothing. A null or empty name skips
            // both the check and the attachment.
            if (!string.IsNullOrEmpty(_AttachmentFilename) && !File.Exists(_AttachmentFilename))
                throw new FileNotFoundException(_AttachmentFilename);
            // A missing start time means now, in local time, and the end time below is derived
            // from it as well.
            if (_StartTime == null)
                _StartTime = DateTime.Now;

            Attachment attachment = null;
            if (!string.IsNullOrEmpty(_AttachmentFilename)) {
                // The attachment is labelled with the file name alone, without its directory; for
                // example "C:\tmp\offer.pdf" becomes "offer.pdf".
                FileInfo fi = new FileInfo(_AttachmentFilename);

                // The flag picks between the framework's shortcut attachment and its regular
                // attachment; both get the same path and display name.
                if (_AttachAsShortcut)
                    attachment = actfwk.SupplementalFileManager.CreateShortcutAttachment(AttachmentMate.History, _AttachmentFilename, fi.Name, false);
                else
                    attachment = actfwk.SupplementalFileManager.CreateAttachment(AttachmentMate.History, _AttachmentFilename, fi.Name, false);
            }

            // The end time is the start plus the duration; for example a start of 09:00 with 90
            // minutes gives 10:30, and the default of 0 makes start and end equal. The current
            // user is the creator, and is also the record manager when none is given.
            History history = actfwk.Histories.CreateHistory(
                                _Contacts, _Groups, _Companies, _Opportunities, Guid.Empty, _HistoryType, _IsPrivate,
                                _StartTime.Value, _StartTime.Value.AddMinutes(_DurationMinutes),
                                _Regarding, _Details, attachment, actfwk.CurrentUser.ID, _RecordManagerID ?? actfwk.CurrentUser.ID
            );
            // The history is saved before it is returned, so callers receive a stored record.
            history.Update();

            return history;
        }

        /// <summary>
        /// Add new History with a max
        /// </summary>
        public History NewHistory_DailyLimit(int _DailyLimit, HistoryType _HistoryType, DateTime _StartTime,
                double _DurationMinutes = 0, string _Regarding = "", string _Details = "",
                bool _IsPrivate = false,
                string _AttachmentFilename = null, bool _AttachAsShortcut = false,
                Contact _Contact = null,
                Guid? _RecordManagerID = null) {
            // The window runs from midnight of the start date to midnight of the next day; a start
            // at 14:30 gives that whole calendar day. The query filters on create date, not start
            // time, and on one type plus regarding text. The daily-limit argument is not read
            // here.
            HistoryList hl = this.GetContactHistories(_Contact, new List<HistoryType> { _HistoryType }, _Regarding, _StartTime.Date, _StartTime.Date.AddDays(1));
            // Any match in that window blocks creation, and the caller gets null rather than a
            // history.
            if (hl != null && hl.Count > 0)
                return null;

            // Only the single contact is linked; companies, groups and opportunities are passed as
            // null.
            return this.NewHistory(_HistoryType, _StartTime, _DurationMinutes, _Regarding, _Details, _IsPrivate, _AttachmentFilename, _AttachAsShortcut,
                        actfwk.Contacts.GetContactAsContactList(_Contact), null, null, null, _RecordManagerID);
        }

        public HistoryList GetHistory(Activity _Activity) {
            // The manager is cast to reach the overload that takes an activity. The cast throws
            // InvalidCastException if the framework's history object is not a HistoryManager.
            return ((HistoryManager)actfwk.Histories).GetHistories(_Activity);
        }

        public HistoryList GetContactHistories(Contact _Contact, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            // The result is requested newest first by create date. The GetLibraryDocument methods
            // rely on this order, because they stop at the first match.
            HistorySortCriteria[] sortCriteria = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending) };
            List<IFilterCriteria> filters = new List<IFilterCriteria>();

            List<IFilterCriteria> htf = new List<IFilterCriteria>();
            // One single-value criterion is built for each requested type; a null or empty list
            // adds no type filter at all.
            if (_Historytypes != null && _Historytypes.Count > 0) {
                foreach (HistoryType ht in _Historytypes)
                    htf.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { ht.HistoryTypeId }));
            }
            // The type criteria go into one OR clause, so a history of any listed type qualifies.
            // The regarding and date criteria are passed as separate entries next to it.
            if (htf.Count > 0)
                filters.Add(new FilterClause(htf.ToArray(), FilterClause.LogicalConnector.OR));

            // Only null skips the regarding filter; an empty string is still sent as a Contains
            // criterion.
            if (_Regarding != null)
                filters.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Contains, _Regarding));
            // The date filter is applied only when both bounds are given; a single bound on its
            // own is ignored.
            if (_FromDate != null && _ToDate != null)
                filters.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            return actfwk.Histories.GetHistories(sortCriteria, _Contact, filters.ToArray(), false);
        }

        public HistoryList GetCompanyHistories(Company _Company, Act.Framework.ComponentModel.AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            HistorySortCriteria[] sortCriteria = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending) };
            // Unlike the contact and opportunity queries, a null or empty type list returns null
            // without querying. Callers must therefore handle null here as well as an empty list.
            if (_Historytypes == null || _Historytypes.Count <= 0)
                return null;

            List<IFilterCriteria> filters = new List<IFilterCriteria>();

            List<IFilterCriteria> htf = new List<IFilterCriteria>();
            if (_Historytypes != null && _Historytypes.Count > 0) {
                foreach (HistoryType ht in _Historytypes) {
                    htf.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { ht.HistoryTypeId }));
                }
            }
            if (htf.Count > 0)
                filters.Add(new FilterClause(htf.ToArray(), FilterClause.LogicalConnector.OR));

            if (_Regarding != null)
                filters.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Contains, _Regarding));
            if (_FromDate != null && _ToDate != null)
                filters.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            // The aggregation type is passed through to the framework, which decides whether
            // related records' histories are included.
            return actfwk.Histories.GetHistories(sortCriteria, _Company, _AggregationsType, filters.ToArray(), false);
        }

        public HistoryList GetGroupHistories(Group _Group, Act.Framework.ComponentModel.AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            HistorySortCriteria[] sortCriteria = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending) };

            // As with companies, a missing or empty type list returns null instead of querying the
            // framework.
            if (_Historytypes == null || _Historytypes.Count <= 0)
                return null;

            List<IFilterCriteria> filters = new List<IFilterCriteria>();

            List<IFilterCriteria> htf = new List<IFilterCriteria>();
            if (_Historytypes != null && _Historytypes.Count > 0) {
                foreach (HistoryType ht in _Historytypes) {
                    htf.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { ht.HistoryTypeId }));
                }
            }
            if (htf.Count > 0)
                filters.Add(new FilterClause(htf.ToArray(), FilterClause.LogicalConnector.OR));

            if (_Regarding != null)
                filters.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Contains, _Regarding));
            if (_FromDate != null && _ToDate != null)
                filters.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            return actfwk.Histories.GetHistories(sortCriteria, _Group, _AggregationsType, filters.ToArray(), false);
        }

        /// <summary>
        /// Like the contact query, an empty type list means no type filter and never returns null
        /// early. The aggregation argument is accepted but not passed to the framework call below.
        /// </summary>
        public HistoryList GetOpportunityHistories(Opportunity _Opportunity, Act.Framework.ComponentModel.AggregationType _AggregationsType, List<HistoryType> _Historytypes = null, string _Regarding = null, DateTime? _FromDate = null, DateTime? _ToDate = null) {
            HistorySortCriteria[] sortCriteria = new HistorySortCriteria[] { new HistorySortCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), ListSortDirection.Descending) };
            List<IFilterCriteria> filters = new List<IFilterCriteria>();

            List<IFilterCriteria> htf = new List<IFilterCriteria>();
            if (_Historytypes != null && _Historytypes.Count > 0) {
                foreach (HistoryType ht in _Historytypes) {
                    htf.Add(new InFilterCriteria(new HistoryFieldDescriptor(HistoryField.HistoryTypeID), new int[] { ht.HistoryTypeId }));
                }
            }
            if (htf.Count > 0)
                filters.Add(new FilterClause(htf.ToArray(), FilterClause.LogicalConnector.OR));

            if (_Regarding != null)
                filters.Add(new ComparisonFilterCriteria(new HistoryFieldDescriptor(HistoryField.Regarding), ComparisonFilterCriteria.Operation.Contains, _Regarding));
            if (_FromDate != null && _ToDate != null)
                filters.Add(new DateFilterCriteria(new HistoryFieldDescriptor(HistoryField.CreateDate), _FromDate.Value, _ToDate.Value));

            return actfwk.Histories.GetHistories(sortCriteria, _Opportunity, filters.ToArray(), false);
        }

        public History getHistory_ByID(Guid _HistoryID) {
            // The GetHistoryByID method is called by name through the Reflection helper. The "as"
            // cast yields null whenever the result is not a History.
            return Reflection.invokeMethod(act.actfwk.Histories, "GetHistoryByID", new object[] { _HistoryID }) as History;
        }

        /// <summary>
        /// The type is looked up by name on every access; nothing is cached.
        /// </summary>
        public HistoryType libraryDocumentHistoryType { get { return GetHistoryType("LibraryDocument"); } }

        /// <summary>
        /// True when any of the three checks below matches; the field check also requires linked
        /// opportunities.
        /// </summary>
        public bool isStandardOpportunityHistory(History history) {
            return isOpportunityStatusChange(history)
                    || isOpportunityStageChangeOrNewOpportunity(history)
                    || this.isOpportunityFieldChange(history);
        }

        public bool isOpportunityFieldChange(History _History) {
            // The type ID alone is not enough: the history must also carry at least one linked
            // opportunity.
            return (_History.OpportunityList != null && _History.OpportunityList.Count > 0 && _History.HistoryTypeID == 3);
        }

        public bool isOpportunityStageChangeOrNewOpportunity(History _History) {
            return (_History.HistoryTypeID == 61 || _History.HistoryTypeID == 59);
        }
        public bool isOpportunityStageChange(History _History) {
            return (_History.HistoryTypeID == 61);
        }
        public bool isOpportunityStatusChange(History _History) {
            // Uses non-short-circuit "|" on bools, so all comparisons are evaluated; the result is
            // the same as with "||". IDs 57, 58, 60 and 66 match.
            return (_History.HistoryTypeID == 57
                    | _History.HistoryTypeID == 58
                    | _History.HistoryTypeID == 60
                    | _History.HistoryTypeID == 66
            );
        }

        /// <summary>
        /// Same set as the status check plus 59, which is also the ID tested by isNewOpportunity.
        /// </summary>
        public bool isOpportunityStatusChangeOrNewOpportunity(History _History) {
            return (_History.HistoryTypeID == 57
                    | _History.HistoryTypeID == 58
                    | _History.HistoryTypeID == 59
                    | _History.HistoryTypeID == 60
                    | _History.HistoryTypeID == 66
            );
        }
        public bool isNewOpportunity(History _History) {
            return (_History.HistoryTypeID == 59);
        }

        public bool isAccessChanged(History _History) {
            return (_History.HistoryTypeID == 18);
        }

        /// <summary>
        /// Returns a HistoryType whose name is _HistoryResult
        /// </summary>
        public HistoryType GetHistoryType(string _HistoryResult) {
            // Resolves by name through the manager; the result for an unknown name depends on the
            // framework.
            return ((HistoryManager)actfwk.Histories).GetHistoryType(_HistoryResult);
        }

        /// <summary>
        /// Returns a HistoryType whose name is _Result inside the specific ActivityType.
        /// </summary>
        public HistoryType GetHistoryType(ActivityType _ActivityType, string _Result) {
            HistoryType[] historyTypes;
            // Only types belonging to the given activity type are searched, with the flag values
            // shown.
            historyTypes = ((HistoryManager)actfwk.Histories).GetHistoryTypes(_ActivityType, true, false);

            foreach (HistoryType ht in historyTypes) {
                // The comparison ignores case, so "Completed" matches "completed". The first match
                // in the framework's array order wins, and null is returned when none matches. A
                // null _Result throws.
                if (ht.Name.ToLower() == _Result.ToLower()) {
                    return ht;
                }
            }
            return null;
        }

        public HistoryType GetDefaultHistoryType(StandardActivityType _StandardType) {
            // The standard type is first resolved to an activity type; if that gives null, the
            // overload below returns null.
            return GetDefaultHistoryType(actfwk.Activities.GetActivityType(_StandardType));
        }

        public HistoryType GetDefaultHistoryType(ActivityType _ActivityType) {
            HistoryType ret = null;
            HistoryType[] hts;

            // A null activity type returns null without querying the manager.
            if (_ActivityType == null)
                return ret;
            else
                hts = ((HistoryManager)actfwk.Histories).GetHistoryTypes(_ActivityType, true);

            // The first type flagged as default is returned; if none is flagged, the result stays
            // null.
            foreach (HistoryType defHT in hts) {
                if (defHT.IsDefault) {
                    ret = defHT;
                    break;
                }
            }

            return ret;
        }

        public HistoryType GetCompletedHistoryType(ActivityType _ActivityType) {
            HistoryType ret = null;
            HistoryType[] hts;

            if (_ActivityType == null)
                return ret;
            else
                hts = ((HistoryManager)actfwk.Histories).GetHistoryTypes(_ActivityType, true);

            bool completed;
            foreach (HistoryType defHT in hts) {
                // A type counts as completed when its clear type is ClearCompleteActivity; the
                // first such type in array order is returned, otherwise null.
                completed = defHT.ClearType == HistoryClearType.ClearCompleteActivity;
                if (completed) {
                    ret = defHT;
                    break;
                }
            }

            return ret;
        }
        public HistoryType GetNotCompletedHistoryType(ActivityType _ActivityType) {
            HistoryType ret = null;
            HistoryType[] hts;

            if (_ActivityType == null)
                return ret;
            else
                hts = ((HistoryManager)actfwk.Histories).GetHistoryTypes(_ActivityType, true);

            bool completed;
            foreach (HistoryType defHT in hts) {
                // Here the test is ClearNothing; the first such type is returned, otherwise null.
                completed = defHT.ClearType == HistoryClearType.ClearNothing;
                if (completed) {
                    ret = defHT;
                    break;
                }
            }

            return ret;
        }


        public History GetLibraryDocument(Contact _Contact, string _Filename, bool endsWith = false, bool contains = false) {
            History ret = null;
            // All library-document histories of the contact are fetched, newest first, with no
            // regarding or date filter; the file name is matched in memory below.
            HistoryList hl = GetContactHistories(_Contact, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
            string match;

            if (hl != null && hl.Count > 0) {
                // Name and extension are compared separately. Only the name part of _Filename is
                // matched, so any directory in it is ignored.
                match = Path.GetFileNameWithoutExtension(_Filename);

                string name;
                string nameExt;
                string ext = Path.GetExtension(_Filename);
                foreach (History h in hl) {
                    // Histories without an attachment, or with a blank attachment file name, are
                    // skipped, so they can never match.
                    if (!h.HasAttachment || string.IsNullOrWhiteSpace(h.AttachmentFileName))
                        continue;

                    name = Path.GetFileNameWithoutExtension(h.AttachmentFileName);
                    nameExt = Path.GetExtension(h.AttachmentFileName);

                    // The branches are tried in order, and each also needs an equal extension,
                    // ignoring case. For _Filename "report.pdf" and an attachment "Q1 report.PDF":
                    // contains matches (case-insensitive), endsWith matches ("Q1 report" ends with
                    // "report"), and the default exact test fails.
                    if (contains && name.ToUpper().Contains(match.ToUpper()) && nameExt.Equals(ext, StringComparison.OrdinalIgnoreCase)) {
                        ret = h;
                        break;
                    } else if (endsWith && name.EndsWith(match) && nameExt.Equals(ext, StringComparison.OrdinalIgnoreCase)) {
                        ret = h;
                        break;
                    } else if (!endsWith && name.Equals(match, StringComparison.OrdinalIgnoreCase) && nameExt.Equals(ext, StringComparison.OrdinalIgnoreCase)) {
                        ret = h;
                        break;
                    } else
                        continue;
                }
            }

            return ret;
        }
        public History GetLibraryDocument(Group _Group, string _Filename, bool endsWith = false, bool contains = false) {
            History ret = null;
            // Only the group's own histories are searched (aggregation Self).
            HistoryList hl = GetGroupHistories(_Group, Act.Framework.ComponentModel.AggregationType.Self, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
            string match;

            if (hl != null && hl.Count > 0) {
                // Unlike the contact overload, this compares the whole file name including its
                // extension, against the attachment display name.
                match = Path.GetFileName(_Filename);

                foreach (History h in hl) {
                    if (!h.HasAttachment || string.IsNullOrWhiteSpace(h.AttachmentDisplayName))
                        continue;

                    // The contains test is case-insensitive: the lowercased name without extension
                    // must appear in the display name, which must end with the extension. For
                    // example, "C:\docs\Plan.xlsx" matches "Plan v2.xlsx".
                    if (contains) {
                        string nc = Path.GetFileNameWithoutExtension(_Filename).ToLower();
                        string ext = Path.GetExtension(_Filename).ToLower();
                        string fa = h.AttachmentDisplayName.ToLower();
                        if (fa.Contains(nc) && fa.EndsWith(ext)) {
                            ret = h;
                            break;
                        }
                    }

                    // Reached even when contains is set but failed. The suffix and exact tests
                    // here are case-sensitive and use the full name, so "Plan.xlsx" matches
                    // "Plan.xlsx" but not "plan.xlsx".
                    if (endsWith ? h.AttachmentDisplayName.EndsWith(match) : h.AttachmentDisplayName == match) {
                        ret = h;
                        break;
                    }
                }
            }


            return ret;
        }
        public History GetLibraryDocument(Opportunity _Opportunity, string _Filename, Act.Framework.ComponentModel.AggregationType _AggregationType = Act.Framework.ComponentModel.AggregationType.Self) {
            History ret = null;
            // The aggregation argument is forwarded, but the opportunity query does not pass it on
            // to the framework.
            HistoryList oppHis = GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType>() { GetHistoryType("LibraryDocument") });

            if (oppHis != null && oppHis.Count > 0) {
                foreach (History hist in oppHis) {
                    if (!hist.HasAttachment)
                        continue;

                    // Exact, case-sensitive comparison of the stored attachment file name with
                    // _Filename as given, including any directory part.
                    bool ex = hist.AttachmentFileName == _Filename;
                    if (ex) {
                        ret = hist;
                        break;
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Get all LibraryDocument history records for the amongst the histories attached to the Contact.
        /// </summary>
        /// <param name="_Contact">Mandantory</param>
        public HistoryList GetLibraryDocuments(Contact _Contact) {
            // Returns every library-document history of the contact, newest first.
            return this.GetContactHistories(_Contact, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
        }
        /// <summary>
        /// Goes through the company query, which returns null if the library-document type lookup
        /// yields nothing usable.
        /// </summary>
        public HistoryList GetLibraryDocuments(Company _Group, Act.Framework.ComponentModel.AggregationType _AggregationType = Act.Framework.ComponentModel.AggregationType.Self) {
            return this.GetCompanyHistories(_Group, _AggregationType, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
        }
        public HistoryList GetLibraryDocuments(Group _Group, Act.Framework.ComponentModel.AggregationType _AggregationType = Act.Framework.ComponentModel.AggregationType.Self) {
            return this.GetGroupHistories(_Group, _AggregationType, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
        }
        public HistoryList GetLibraryDocuments(Opportunity _Opportunity, Act.Framework.ComponentModel.AggregationType _AggregationType = Act.Framework.ComponentModel.AggregationType.Self) {
            return this.GetOpportunityHistories(_Opportunity, _AggregationType, new List<HistoryType>() { GetHistoryType("LibraryDocument") });
        }

        /// <summary>
        /// Create and attach a history of type LibraryDocument
        /// </summary>
        /// <param name="_Contact">Can be null</param>
        /// <param name="_Company">Can be null</param>
        /// <param name="_Group">Can be null</param>
        /// <param name="_Opportunity">Can be null</param>
        /// <param name="_AttachmentFilename">Mandatory</param>
        public History NewLibraryDocument(Contact _Contact, Company _Company, Group _Group, Opportunity _Opportunity,
                                            string _AttachmentFilename, bool _AttachAsShortcut, bool _DeleteFileAfterwards = false, string regarding = "") {
            // The document is linked to each non-null record; each record is wrapped in a one-item
            // list of its kind. The history starts now, with zero duration.
            History ret = NewHistory(_HistoryType: GetHistoryType("LibraryDocument"), _StartTime: DateTime.Now,
                    _Regarding: regarding, _Details: string.Empty, _IsPrivate: false,
                    _AttachmentFilename: _AttachmentFilename, _AttachAsShortcut: _AttachAsShortcut,
                    _Contacts: _Contact == null ? null : actfwk.Contacts.GetContactAsContactList(_Contact),
                    _Companies: _Company == null ? null : actfwk.Companies.GetCompanyAsCompanyList(_Company),
                    _Groups: _Group == null ? null : actfwk.Groups.GetGroupAsGroupList(_Group),
                    _Opportunities: _Opportunity == null ? null : actfwk.Opportunities.GetOpportunityAsOpportunityList(_Opportunity));

            // The file is deleted only after the history has been created and saved, and only when
            // it was attached as a regular attachment. Shortcut attachments leave the file in
            // place. Any delete failure is swallowed, so the history is still returned.
            if (_DeleteFileAfterwards && !_AttachAsShortcut) {
                try {
                    File.Delete(_AttachmentFilename);
                } catch {
                }
            }

            return ret;
        }
        /// <summary>
        /// Create and attach a history of type LibraryDocument
        /// </summary>
        public History NewLibraryDocument(MutableEntity entity, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false) {

            // A null entity returns null before any history is created.
            bool success = entity != null;
            if (!success)
                return null;

            // Each "is" test routes the entity to its matching list; an entity of none of the four
            // kinds is passed with all lists null.
            History ret = NewHistory(_HistoryType: GetHistoryType("LibraryDocument"), _StartTime: DateTime.Now,
                    _Regarding: string.Empty, _Details: String.Empty, _IsPrivate: false,
                    _AttachmentFilename: attachmentFilename, _AttachAsShortcut: attachAsShortcut,
                    _Contacts: entity is Contact ? actfwk.Contacts.GetContactAsContactList(entity as Contact) : null,
                    _Companies: entity is Company ? actfwk.Companies.GetCompanyAsCompanyList(entity as Company) : null,
                    _Groups: entity is Group ? actfwk.Groups.GetGroupAsGroupList(entity as Group) : null,
                    _Opportunities: entity is Opportunity ? actfwk.Opportunities.GetOpportunityAsOpportunityList(entity as Opportunity) : null);

            // Same rule as the overload above: regular attachments only, after saving, with
            // failures ignored.
            if (deleteFileAfterAttaching && !attachAsShortcut) {
                try {
                    File.Delete(attachmentFilename);
                } catch {
                }
            }

            return ret;
        }

        /// <summary>
        /// Create and attach a history of type LibraryDocument
        /// </summary>
        public History NewLibraryDocument(MutableEntityList entities, string attachmentFilename, bool attachAsShortcut = false, bool deleteFileAfterAttaching = false) {

            // A null list returns null; an empty list of a matching kind still reaches NewHistory.
            bool success = entities != null;
            if (!success)
                return null;

            // The list is passed directly as the matching typed list, so the history is linked to
            // every entity in it. A list of another kind leaves all four lists null.
            History ret = NewHistory(_HistoryType: GetHistoryType("LibraryDocument"), _StartTime: DateTime.Now,
                    _Regarding: string.Empty, _Details: String.Empty, _IsPrivate: false,
                    _AttachmentFilename: attachmentFilename, _AttachAsShortcut: attachAsShortcut,
                    _Contacts: entities is ContactList ? (ContactList)entities : null,
                    _Companies: entities is CompanyList ? (CompanyList)entities : null,
                    _Groups: entities is GroupList ? (GroupList)entities : null,
                    _Opportunities: entities is OpportunityList ? (OpportunityList)entities : null);

            // The file is removed only for regular attachments, and only after the history is
            // saved; any failure is ignored.
            if (deleteFileAfterAttaching && !attachAsShortcut) {
                try {
                    File.Delete(attachmentFilename);
                } catch {
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the value of a history field by key; dates are returned as short date or short time text.
        /// </summary>
        public string GetField_String(History history, string fieldName) {

            // Empty string is the result for any key not listed, including a null key, because the
            // switch has no default.
            string value = string.Empty;
            DateTime date;
            string fieldKey = fieldName;

            // Keys must match exactly and case-sensitively; the text after the field name selects
            // date or time formatting.
            switch (fieldKey) {
                case "manage":
                    value = history.ManageUserName;
                    break;

                // Short date and time strings follow the current culture's patterns, not the
                // "d.m.y" or "hh:mm" layout named in the key.
                case "StartTime d.m.y":
                    date = history.StartTime;
                    value = date.ToShortDateString();
                    break;
                case "StartTime hh:mm":
                    date = history.StartTime;
                    value = date.ToShortTimeString();
                    break;

                case "CreateDate d.m.y":
                    date = history.CreateDate;
                    value = date.ToShortDateString();
                    break;

                case "EndTime d.m.y":
                    date = history.EndTime;
                    value = date.ToShortDateString();
                    break;
                case "EndTime hh:mm":
                    date = history.EndTime;
                    value = date.ToShortTimeString();
                    break;

                case "EditDate d.m.y":
                    date = history.EditDate;
                    value = date.ToShortDateString();
                    break;

                case "Regarding":
                    value = history.Regarding;
                    break;

                case "Details":
                    value = history.Details;
                    break;

                // Both keys return the framework's duration text unchanged; no hh:mm formatting is
                // applied here.
                case "Duration":
                case "Duration hh:mm":
                    value = history.Duration;
                    break;

                // These two keys read through HistoryType and throw if the history has no type.
                case "ResultName":
                    value = history.HistoryType.Name;
                    break;

                case "ActivityType":
                    value = history.HistoryType.ActivityTypeName;
                    break;
            }

            // Text fields can still return null when the history itself holds null for them.
            return value;
        }
    }
}
