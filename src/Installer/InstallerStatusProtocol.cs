using System.Globalization;
using System.Text;

namespace RangerInstaller.Installer
{
    /// <summary>
    /// One line of text per status or result, written to standard output by a process running
    /// without UI and read back by the process that started it. Fields are separated by tabs;
    /// backslashes, tabs and line breaks inside a field are escaped, and a null field is "\0".
    /// </summary>
    public static class InstallerStatusProtocol
    {
        private static readonly string StatusPrefix = "RangerInstaller-Status";
        private static readonly string ResultPrefix = "RangerInstaller-Result";
        private static readonly string NullField = "\\0";

        public static string FormatStatus(InstallStatus status)
        {
            return string.Join("\t", StatusPrefix, status.Progress.ToString("R", CultureInfo.InvariantCulture),
                Escape(status.LocalizedMessage));
        }

        public static string FormatResult(InstallResult result)
        {
            return string.Join("\t", ResultPrefix, Escape(result.LocalizedErrorMessage), result.NeedReboot ? "1" : "0",
                Escape(result.AppDir), Escape(result.MainExePath));
        }

        /// <summary>
        /// Returns an InstallStatus, an InstallResult, or null for a line that is neither.
        /// </summary>
        public static object TryParseLine(string line)
        {
            var fields = line.Split('\t');
            if (fields[0] == StatusPrefix && fields.Length == 3 &&
                double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var progress))
            {
                return new InstallStatus(Unescape(fields[2]), progress);
            }
            if (fields[0] == ResultPrefix && fields.Length == 5)
            {
                return new InstallResult(Unescape(fields[1]), fields[2] == "1", Unescape(fields[3]),
                    Unescape(fields[4]));
            }
            return null;
        }

        private static string Escape(string value)
        {
            if (value == null)
                return NullField;
            return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string field)
        {
            if (field == NullField)
                return null;
            var builder = new StringBuilder();
            for (int i = 0; i < field.Length; i++)
            {
                if (field[i] != '\\' || i + 1 == field.Length)
                {
                    builder.Append(field[i]);
                    continue;
                }
                i++;
                builder.Append(field[i] switch { 't' => '\t', 'r' => '\r', 'n' => '\n', _ => field[i] });
            }
            return builder.ToString();
        }
    }
}
