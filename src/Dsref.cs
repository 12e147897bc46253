/*
 * Immutable record of one reference inside a routing task: a handle, a display name and user name
 * parts, all fixed by the constructor and exposed read-only. RenderTaskPanes reads the handle and
 * display name to list a task's documents.
 */
namespace GarneRa
{
    public class Dsref
    {
        string _Handle;
        string _Displayname;
        string _Username;
        string _Lastname;
        string _Firstname;



        /// <summary>
        /// Arguments are stored as given, with no checks.
        /// </summary>
        public Dsref(string handle, string displayname, string username, string lastname, string firstname)
        {
            _Handle = handle;
            _Displayname = displayname;
            _Username = username;
            _Lastname = lastname;
            _Firstname = firstname;
        }

        public string Handle
        {
            get { return _Handle; }
        }

        public string DisplayName
        {
            get { return _Displayname; }
        }

        public string FirstName
        {
            get { return _Firstname; }
        }

        public string LastName
        {
            get { return _Lastname; }
        }

        public string UserName
        {
            get { return _Username; }
        }
    }
}
