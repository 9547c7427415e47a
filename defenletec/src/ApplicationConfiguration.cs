namespace de.fenletec
{
    /// <summary>
    /// What the newer Windows Forms templates generate and .NET Framework 4.8 lacks.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
