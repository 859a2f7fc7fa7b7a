using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Win32;

namespace S2309_DATA_PANEL
{
    public static class Utilities
    {
        static int colorIndex = 0;
        /// <summary>
        /// Each call gives the next of a few light colours, so the panels' rows tell apart.
        /// </summary>
        public static Brush GetNewColorBrush()
        {
            Color[] colors = { Colors.AliceBlue, Colors.Honeydew, Colors.LavenderBlush, Colors.LightYellow, Colors.Lavender, Colors.MintCream };
            return new SolidColorBrush(colors[colorIndex++ % colors.Length]);
        }

        /// <summary>
        /// Returns the ICD file chosen, or "" when the dialog was cancelled.
        /// </summary>
        public static string ChooseIcdFileDialog()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "open an interconnect definition";
            dlg.DefaultExt = ".xml";
            dlg.Filter = "interconnect definition (.xml)|*.xml";
            if (dlg.ShowDialog() == true)
            {
                return dlg.FileName;
            }
            return "";
        }

        /// <summary>
        /// Turns python style numbers into decimal text: "0x1C" gives "28", "0o310" gives "200"
        /// and "0b101" gives "5". Other text comes back unchanged, so Convert still rejects "12.5"
        /// or "-1" where those don't fit.
        /// </summary>
        public static string PythonValueConverter(string value)
        {
            string text = value.Trim().ToLower();
            if (text.StartsWith("0x")) return Convert.ToUInt64(text.Substring(2), 16).ToString();
            if (text.StartsWith("0o")) return Convert.ToUInt64(text.Substring(2), 8).ToString();
            if (text.StartsWith("0b")) return Convert.ToUInt64(text.Substring(2), 2).ToString();
            return value;
        }

        /// <summary>
        /// The element of that name in the ICD file, or null.
        /// </summary>
        public static XElement GetXmlFromIcdPathAndName(string path, string element, string name)
        {
            return XDocument.Load(path).Descendants(element).FirstOrDefault(pred => (string)pred.Attribute("name") == name);
        }

        /// <summary>
        /// The element of that name in the ICD file, else the file's first such element.
        /// </summary>
        public static XElement GetXmlFromIcdPath(string path, string element, string name)
        {
            return GetXmlFromIcdPathAndName(path, element, name) ?? XDocument.Load(path).Descendants(element).FirstOrDefault();
        }

        /// <summary>
        /// Runs a script command on target: the first word names a public method of type, the rest
        /// are its arguments, and quoted arguments may hold spaces. Enums are parsed by name and
        /// numbers go through PythonValueConverter. Returns null when no method of that name takes
        /// these arguments, else the result as text ("" for none).
        /// </summary>
        public static string Command(Type type, object target, string command)
        {
            List<string> words = Regex.Matches(command, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(pred => pred.Groups[1].Success ? pred.Groups[1].Value : pred.Groups[2].Value).ToList();
            if (words.Count == 0) return null;
            List<string> arguments = words.Skip(1).ToList();
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(pred => pred.Name == words[0] && pred.GetParameters().Length == arguments.Count))
            {
                object[] values = new object[arguments.Count];
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    for (int i = 0; i < arguments.Count; i++)
                    {
                        Type parameterType = parameters[i].ParameterType;
                        if (parameterType.IsEnum) values[i] = Enum.Parse(parameterType, arguments[i]);
                        else if (parameterType == typeof(string)) values[i] = arguments[i];
                        else values[i] = Convert.ChangeType(PythonValueConverter(arguments[i]), parameterType, CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                    continue;
                }
                object result = method.Invoke(target, values);
                return (result == null) ? "" : Convert.ToString(result, CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}
