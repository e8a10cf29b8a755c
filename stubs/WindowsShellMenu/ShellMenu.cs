// Stand-in for the vendor's WindowsShellMenu kit (its library and its shellmenu.exe), with only
// the members Subtitles calls. In place of the registry, SaveChanges writes an application's items
// to one text file under ApplicationData, Uninstall deletes it, and Main prints every saved menu.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WindowsShellMenu
{
    public static class ShellMenu
    {
        public static string LicenseOwner;
        public static string LicenseKey;
        public static string ApplicationName;
        public static readonly StartupCommand StartupCommand = new StartupCommand(Environment.GetCommandLineArgs().Skip(1));

        static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsShellMenu"); }
        }

        internal static string MenuFile(string applicationName)
        {
            return Path.Combine(Folder, applicationName + ".menu");
        }

        /// <summary>
        /// The items of the application named now; nothing is written before SaveChanges.
        /// </summary>
        public static ShellMenuItems AllMenuItems
        {
            get { return new ShellMenuItems(MenuFile(ApplicationName)); }
        }

        public static void Uninstall()
        {
            if (File.Exists(MenuFile(ApplicationName)))
                File.Delete(MenuFile(ApplicationName));
        }

        /// <summary>
        /// shellmenu.exe: prints every saved menu, each sub-item under its parent.
        /// </summary>
        static void Main()
        {
            if (!Directory.Exists(Folder))
                return;
            foreach (string file in Directory.GetFiles(Folder, "*.menu"))
            {
                Console.WriteLine(Path.GetFileNameWithoutExtension(file));
                Print(File.ReadAllLines(file).Select(line => line.Split('\t')).ToArray(), "", "  ");
            }
        }

        static void Print(string[][] items, string parent, string indent)
        {
            foreach (string[] item in items.Where(fields => fields[1] == parent))
            {
                Console.WriteLine("{0}{1}  [{2}]  {3}", indent, item[0], item[2], item[3]);
                Print(items, item[0], indent + "  ");
            }
        }
    }

    public class ShellMenuItems
    {
        readonly string file;
        readonly List<ShellMenuItem> items = new List<ShellMenuItem>();

        internal ShellMenuItems(string file)
        {
            this.file = file;
        }

        public void Clear()
        {
            items.Clear();
        }

        public ShellMenuItem Add(string text, ShellMenuItemCommand command, ShellMenuItemIcon icon, string extensions, ShellMenuItem parent = null)
        {
            ShellMenuItem item = new ShellMenuItem { Text = text, Command = command, Extensions = extensions, Parent = parent };
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Replaces the saved file with one line an item: text, parent, extensions, command line.
        /// </summary>
        public void SaveChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, items.Select(item => string.Join("\t", item.Text, item.Parent?.Text, item.Extensions, item.Command?.CommandLine)));
        }
    }

    public class ShellMenuItem
    {
        internal string Text, Extensions;
        internal ShellMenuItemCommand Command;
        internal ShellMenuItem Parent;
    }

    /// <summary>
    /// Explorer draws the icons; the saved menu does not keep them.
    /// </summary>
    public class ShellMenuItemIcon
    {
        public static ShellMenuItemIcon FromImage(Image image)
        {
            return new ShellMenuItemIcon();
        }
    }

    public class ShellMenuItemCommand
    {
        readonly string program = Assembly.GetEntryAssembly().Location;
        List<string> parameters;

        /// <summary>
        /// Copies the parameters, since the caller goes on changing its list.
        /// </summary>
        public static ShellMenuItemCommand ToRunThisProgram(List<string> parameters)
        {
            return new ShellMenuItemCommand { parameters = new List<string>(parameters) };
        }

        internal string CommandLine
        {
            get { return "\"" + program + "\" " + string.Join(" ", parameters); }
        }
    }

    /// <summary>
    /// The command line this program was started with: existing files, and the arguments that
    /// are neither files nor folders, in order.
    /// </summary>
    public class StartupCommand
    {
        public readonly List<string> Arguments = new List<string>();
        public readonly List<string> FilesAddresses = new List<string>();

        internal StartupCommand(IEnumerable<string> arguments)
        {
            foreach (string argument in arguments)
            {
                if (File.Exists(argument))
                    FilesAddresses.Add(argument);
                else if (!Directory.Exists(argument))
                    Arguments.Add(argument);
            }
        }

        public bool IsIncludingArgument(string argument)
        {
            return Arguments.Contains(argument);
        }
    }
}
