using System;
using System.Linq;

namespace de.fenletec.commandline
{
    /// <summary>
    /// CommandAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class CommandAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the (first and default) name of the command.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            // Names always holds at least the constructor's name argument, so First never meets an
            // empty sequence.
            get
            {
                return Names.First();
            }
        }

        /// <summary>
        /// Gets the names.
        /// </summary>
        /// <value>The names.</value>
        public string[] Names { get; private set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandAttribute"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="alternateNames">Alternate names.</param>
        public CommandAttribute(string name, params string[] alternateNames)
        {
            // The primary name goes first, so Name returns it and the alternates only widen what
            // IsMatch accepts.
            this.Names = new[] { name }.Concat(alternateNames).ToArray();
            this.MinParameterCount = 0;
            // By default any number of parameters is allowed; commands narrow this range through
            // the named properties.
            this.MaxParameterCount = int.MaxValue;
        }

        /// <summary>
        /// Gets or sets the syntax.
        /// </summary>
        /// <value>The syntax.</value>
        public string Syntax { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        public int MinParameterCount { get; set; }

        public int MaxParameterCount { get; set; }

        public bool IsMatch(string command)
        {
            // Matching is case-insensitive against every name, so "printversion" selects the
            // command named "PrintVersion".
            return
                this.Names.Any(name => string.Compare(command, name, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        public Type Type { get; set; }
    }
}
