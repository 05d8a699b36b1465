/*
 * Plain property classes with no logic: a Note links to companies, contacts, groups and
 * opportunities through lists of LinkedRecord id and name pairs, User describes an account, and
 * ErrorResponse nests a ModelState holding relationship strings.
 */
using System;
using System.Collections.Generic;

namespace IxviVex.WebApi
{
    public class Note
    {
        public string id { get; set; }
        public string manageUserID { get; set; }
        public string recordManager { get; set; }
        public string recordManagerID { get; set; }
        public string createUserID { get; set; }
        /// <summary>
        /// Nullable so that an unset flag stays distinct from false; the same holds for the
        /// nullable number and dates below.
        /// </summary>
        public bool? isPrivate { get; set; }
        public string noteText { get; set; }
        public int? noteTypeID { get; set; }
        public DateTime? displayDate { get; set; }
        public DateTime? created { get; set; }
        public DateTime? edited { get; set; }
        /// <summary>
        /// Each list may be null rather than empty, because nothing here initialises it.
        /// </summary>
        public List<LinkedRecord> companies { get; set; }
        public List<LinkedRecord> contacts { get; set; }
        public List<LinkedRecord> groups { get; set; }
        public List<LinkedRecord> opportunities { get; set; }
        public Attachment attachment { get; set; }
    }

    /// <summary>
    /// An id and a display name are all that identify a linked record, and all four Note link lists
    /// share this type.
    /// </summary>
    public class LinkedRecord
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class User
    {
        public string id { get; set; }

        /// <summary>
        /// 用户名（Username）
        /// </summary>
        public string username { get; set; }

        /// <summary>
        ///  用户角色
        /// </summary>
        public string role { get; set; }

        /// <summary>
        /// 显示名称（DisplayName）
        /// </summary>
        public string displayName { get; set; }

        /// <summary>
        /// 邮箱（E-mail）
        /// </summary>
        public string email { get; set; }

        /// <summary>
        /// 名=FirstName
        /// </summary>
        public string firstName { get; set; }

        /// <summary>
        /// Null means no log-on date is set.
        /// </summary>
        public DateTime? lastLogOnDate { get; set; }

        /// <summary>
        /// 姓=LastName
        /// </summary>
        public string lastName { get; set; }

        public string status { get; set; }
    }

    public class ErrorResponse
    {
        public string message { get; set; }

        public ModelState modelState { get; set; }
    }
    public class ModelState
    {
        /// <summary>
        /// The array stays null until it is assigned.
        /// </summary>
        public string[] relationships { get; set; }
    }
}
