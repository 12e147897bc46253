/*
 * Holds one routing task. The id, subject and request type are fixed when the task is built, and
 * the other fields are filled by Update from the dictionaries the response parser builds. Update
 * can be called once per field command, and each call overwrites only the fields whose keys it
 * carries. The properties are read-only, except Url, which is write-only and is passed on to the
 * document collection.
 */
using System;
using System.Collections.Generic;

namespace GarneRa
{
    public class RoutingTask
    {
        private bool _IsCompleted;
        private bool _IsPrivateComment;
        private int _TaskId;
        private string _Subject;
        private string _RequestType;
        private string _Action;
        private string _Comment;
        private string _Description;
        private string _TaskRequestType;
        private string _TaskType;
        private string _RoutingStatus;
        private string _RecipientStatus;
        private string _RecipientStatusTime;
        /// <summary>
        /// Holds DateTime.MaxValue until a non-empty duedate value arrives.
        /// </summary>
        private DateTime _DueDate;
        private string _Body;
        private string _Url;
        /// <summary>
        /// Both collections start empty so that Owner and ContainsDocument can be used before any
        /// update. Update replaces the collection objects rather than merging into them.
        /// </summary>
        private DsrefCollection _Owners;
        private DsrefCollection _Documents;
        
        public RoutingTask(int id, string subject, string requestType)
        {
            _IsCompleted = false;
            _IsPrivateComment = false;
            _TaskId = id;
            _Subject = subject;
            _RequestType = requestType;
            _DueDate = DateTime.MaxValue;
            _Documents = new DsrefCollection();
            _Owners = new DsrefCollection();
        }

        /// <summary>
        /// Keys it does not know are ignored. Values are strings, except for dsref and owner, which
        /// are DsrefCollection objects. Returns true unless the due date fails to parse, which
        /// throws.
        /// </summary>
        public bool Update(Dictionary<string, object> fields)
        {
            foreach (KeyValuePair<string, object> pair in fields)
            {
                // Replaces the whole document collection and skips the other checks for this key.
                if (pair.Key.Equals("dsref"))
                {
                    _Documents = pair.Value as DsrefCollection;
                    continue;
                }

                if (pair.Key.Equals("action"))
                {
                    _Action = pair.Value as string;
                }
                else if (pair.Key.Equals("comment"))
                {
                    _Comment = pair.Value as string;
                }
                else if (pair.Key.Equals("description"))
                {
                    _Description = pair.Value as string;
                }
                else if (pair.Key.Equals("isprivate"))
                {
                    string strIsPrivate = pair.Value as string;
                    // The parser only ever stores "1", so any isprivate element makes the comment
                    // private.
                    _IsPrivateComment = strIsPrivate.Equals("1");
                }
                else if (pair.Key.Equals("taskrequesttype"))
                {
                    _TaskRequestType = pair.Value as string;
                }
                else if (pair.Key.Equals("tasktype"))
                {
                    _TaskType = pair.Value as string;
                }
                else if (pair.Key.Equals("routingstatus"))
                {
                    _RoutingStatus = pair.Value as string;
                }
                else if (pair.Key.Equals("recipientstatus"))
                {
                    _RecipientStatus = pair.Value as string;
                }
                else if (pair.Key.Equals("recipientstatustime"))
                {
                    _RecipientStatusTime = pair.Value as string;
                }
                else if (pair.Key.Equals("owner"))
                {
                    _Owners = pair.Value as DsrefCollection;
                }
                else if (pair.Key.Equals("duedate"))
                {
                    string strDueDate = pair.Value as string;
                    // An empty due date keeps the previous value, MaxValue by default. ParseExact
                    // throws on any other layout, e.g. "2020-05-01T13:00:00Z" parses but
                    // "2020-05-01" does not. The value is UTC whatever the current culture, and is
                    // kept as local time.
                    if (strDueDate.Length > 0)
                    {
                        _DueDate = DateTime.ParseExact(strDueDate, "yyyy-MM-ddTHH:mm:ssZ",
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                }
                else if (pair.Key.Equals("body"))
                {
                    _Body = pair.Value as string;
                }
            }
            return true;
        }

        public string Body
        {
            get { return _Body; }
        }

        public string Comment 
        { 
            get { return _Comment; } 
        }

        /// <summary>
        /// Linear scan using an ordinal, case-sensitive compare of handles; false when there are no
        /// documents.
        /// </summary>
        public bool ContainsDocument(string strDocHandle)
        {
            for (int i = 0; i < _Documents.Count; ++i)
            {
                if (strDocHandle.Equals(_Documents[i].Handle))
                {
                    return true;
                }
            }
            return false;
        }

        public string Description 
        {
            get { return _Description; }
        }

        public DsrefCollection Documents 
        {
            get { return _Documents; }
        }

        public DateTime DueDate
        {
            get { return _DueDate; }
        }

        public bool IsCompleted
        {
            get { return _IsCompleted; }
        }

        public bool IsPrivateComment
        {
            get { return _IsPrivateComment; }
        }

        /// <summary>
        /// Display name of the first owner in the collection, or null when it has none.
        /// </summary>
        public string Owner
        {
            get
            {
                if (_Owners.Count > 0)
                {
                    return _Owners[0].DisplayName;
                }
                return null;
            }
        }

        public string RoutingStatus
        {
            get { return _RoutingStatus; }
        }

        public string Subject
        {
            get { return _Subject; }
        }

        public int TaskId
        {
            get { return _TaskId; }
        }

        public string TaskType
        {
            get { return _TaskType; }
        }

        /// <summary>
        /// Also sets Url on the document collection held at that moment. A later dsref update swaps
        /// in a new collection that this setter never touched, so set Url after all updates.
        /// </summary>
        public string Url
        {
            set 
            { 
                _Url = value;
                _Documents.Url = _Url;
            }
        }
    }
}
