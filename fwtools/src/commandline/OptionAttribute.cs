using System;

namespace de.fenletec.commandline
{
    /// <summary>
    /// Marks a command property that is set by -Name=value, or to EmptyValue by -Name alone.
    /// DefaultValue is only shown in the usage text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class OptionAttribute : Attribute
    {
        public string Name { get; set; }

        public string DefaultValue { get; set; }

        public string EmptyValue { get; set; }

        public string LongDescription { get; set; }
    }
}
