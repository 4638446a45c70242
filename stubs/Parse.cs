// Stand-in for the Parse SDK and its cloud, the game's server and sign-in service, which no
// registry serves: an in-process store of rows (ParseCloud) behind the calls ParseConsultas makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Parse
{
    public static class ParseCloud
    {
        public static readonly List<ParseObject> Rows = new List<ParseObject>();
        // While set, every call answers with a faulted task, as when the device is offline.
        public static bool Offline;

        /// <summary>
        /// Runs the work at once, so every task returned here has already finished, unlike the
        /// Parse SDK, whose calls finish later after a network round trip.
        /// </summary>
        internal static Task<T> Answer<T>(Func<T> work)
        {
            if (Offline)
            {
                return Task.FromException<T>(new InvalidOperationException("The cloud cannot be reached"));
            }
            return Task.FromResult(work());
        }
    }

    public class ParseObject
    {
        internal readonly string className;
        internal Dictionary<string, object> fields = new Dictionary<string, object>();

        public ParseObject(string className)
        {
            this.className = className;
        }

        public string ObjectId { get; private set; }

        public object this[string key]
        {
            get { return fields[key]; }
            set { fields[key] = value; }
        }

        public T Get<T>(string key)
        {
            return (T)Convert.ChangeType(fields[key], typeof(T), CultureInfo.InvariantCulture);
        }

        public Task SaveAsync()
        {
            return ParseCloud.Answer(() =>
            {
                if (ObjectId == null)
                {
                    ObjectId = Guid.NewGuid().ToString("N").Substring(0, 10);
                }
                int index = ParseCloud.Rows.FindIndex(row => row.ObjectId == ObjectId);
                if (index < 0)
                {
                    ParseCloud.Rows.Add(Copy());
                }
                else
                {
                    ParseCloud.Rows[index] = Copy();
                }
                return ObjectId;
            });
        }

        internal ParseObject Copy()
        {
            return new ParseObject(className) { ObjectId = ObjectId, fields = new Dictionary<string, object>(fields) };
        }

        public static ParseQuery GetQuery(string className)
        {
            return new ParseQuery(className);
        }
    }

    public class ParseQuery
    {
        readonly string className;
        readonly Dictionary<string, object> equalTo = new Dictionary<string, object>();

        internal ParseQuery(string className)
        {
            this.className = className;
        }

        public ParseQuery WhereEqualTo(string key, object value)
        {
            equalTo[key] = value;
            return this;
        }

        public Task<IEnumerable<ParseObject>> FindAsync()
        {
            return ParseCloud.Answer(() => ParseCloud.Rows
                .Where(row => row.className == className && equalTo.All(pair => row.fields.ContainsKey(pair.Key) && Equals(row.fields[pair.Key], pair.Value)))
                .ToList()
                .Select(row => row.Copy()));
        }
    }

    public class ParseUser : ParseObject
    {
        public ParseUser() : base("_User")
        {
        }

        public static ParseUser CurrentUser { get; private set; }

        /// <summary>
        /// Signs up with no username or password check, unlike the Parse SDK, which rejects a
        /// sign-up missing either.
        /// </summary>
        public Task SignUpAsync()
        {
            Task signUp = SaveAsync();
            if (signUp.IsCompletedSuccessfully)
            {
                CurrentUser = this;
            }
            return signUp;
        }

        public static Task LogOutAsync()
        {
            return ParseCloud.Answer(() => CurrentUser = null);
        }
    }
}
