using System.Reflection;

namespace System
{
	public static class AssemblyVersionInfo
	{
		private static T GetAssemblyAttribute<T>() where T : Attribute
		{
			var assembly = Assembly.GetEntryAssembly();
			// Attribute.GetCustomAttribute returns null when no attribute of type T is present,
			// and the properties then turn that into a null string.
			return (T)Attribute.GetCustomAttribute(assembly!, typeof(T));
		}

		public static string? InformationalVersion => GetAssemblyAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

		// The compiler keeps the assembly version in the assembly's name, not as an attribute.
		public static string? Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

		public static string? Description => GetAssemblyAttribute<AssemblyDescriptionAttribute>()?.Description;

		public static string? Copyright => GetAssemblyAttribute<AssemblyCopyrightAttribute>()?.Copyright;

		public static string? Product => GetAssemblyAttribute<AssemblyProductAttribute>()?.Product;
	}
}
