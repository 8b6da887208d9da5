using System;
using System.Collections;

namespace LanleLia.Squid.Database
{
    /// <summary>
    /// Provider-neutral description of one statement: the SQL text and its named parameters.
    /// DBConnection turns it into a provider command when it is executed.
    /// </summary>
    public class DBCommand
    {
        private string commandText;
        public string CommandText
        {
            get { return commandText; }
            set { commandText = value; }
        }

        private Hashtable parameters = new Hashtable();
        /// <summary>
        /// Parameter values by name, the name written as the SQL text refers to it (with the "@").
        /// Commands may share one table.
        /// </summary>
        public Hashtable Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        public DBCommand()
        {
        }

        public DBCommand(string commandText)
        {
            this.commandText = commandText;
        }

        /// <summary>
        /// Adding a name a second time replaces its value. A null value is stored as NULL.
        /// </summary>
        public void AddParameter(string name, object value)
        {
            parameters[name] = value;
        }
    }
}
