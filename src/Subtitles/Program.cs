/*
 * Registers a "Search subtitles" submenu for video file types in the Windows shell through the
 * WindowsShellMenu library, and handles the command that a submenu item runs. Main dispatches on
 * its arguments. "/install" rebuilds the menu and restarts Explorer, and "/uninstall" removes the
 * registration. When the process is started with the "com" argument, it computes a 64-bit hash of
 * the clicked file and opens a web page keyed by the language code, that hash and the file name.
 * The hash reads the first and last 64 KiB of the file, and ToHexadecimal formats it for the page
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using WindowsShellMenu;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Text;

namespace Subtitles
{
    class Program
    {
        /// <summary>
        /// Shared menu collection: it is reassigned and cleared during installation, and then the
        /// language items are added to it under the search parent.
        /// </summary>
        public static ShellMenuItems allMenuItems = ShellMenu.AllMenuItems;
        public static ShellMenuItem menuLookForSubtitles = null;
        public static ShellMenuItem menuPreferences = null;  
        public static ShellMenuItem menuBestSubtitle = null;  
        /// <summary>
        /// Comma-separated extensions without dots, passed as the filter of the parent item only;
        /// each language item passes null and appears under that parent.
        /// </summary>
        public static string menuItemExtensions = "3g2,3gp,3gp2,3gpp,60d,ajp,asf,asx,avchd,avi,bik,bix,box,cam,dat,divx,dmf,dv,dvr-ms,evo,flc,fli,flic,flv,flx,gvi,gvp,h264,m1v,m2p,m2ts,m2v,m4e,m4v,mjp,mjpeg,mjpg,mkv,moov,mov,movhd,movie,movx,mp4,mpe,mpeg,mpg,mpv,mpv2,mxf,nsv,nut,ogg,ogm,omf,ps,qt,ram,rm,rmvb,swf,ts,vfw,vid,video,viv,vivo,vob,vro,wm,wmv,wmx,wrap,wvx,wx,x264,xvid";
        /// <summary>
        /// Each language is a pair: the short code becomes the second command-line argument of its
        /// menu item, and the path points to the flag image used as that item's icon, resolved
        /// under the flags folder beside the executable.
        /// </summary>
        public static string ara = "ara", ara_path = Application.StartupPath + "/flags/arabic.gif";
        public static string bos = "bos", bos_path = Application.StartupPath + "/flags/bosnian.gif";
        public static string bul = "bul", bul_path = Application.StartupPath + "/flags/bulgarian.gif";
        public static string hrv = "hrv", hrv_path = Application.StartupPath + "/flags/croatian.gif";
        public static string cze = "cze", cze_path = Application.StartupPath + "/flags/czech.gif";
        public static string dan = "dan", dan_path = Application.StartupPath + "/flags/danish.gif";
        public static string deu = "deu", deu_path = Application.StartupPath + "/flags/deutsch.gif";
        public static string nld = "nld", nld_path = Application.StartupPath + "/flags/dutch.gif";
        public static string eng = "eng", eng_path = Application.StartupPath + "/flags/english.gif";
        public static string est = "est", est_path = Application.StartupPath + "/flags/estonian.gif";
        public static string fsi = "fsi", fsi_path = Application.StartupPath + "/flags/farsi.gif";
        public static string fin = "fin", fin_path = Application.StartupPath + "/flags/finnish.gif";
        public static string fra = "fra", fra_path = Application.StartupPath + "/flags/french.gif";
        public static string grc = "grc", grc_path = Application.StartupPath + "/flags/greek.gif";
        public static string isr = "isr", isr_path = Application.StartupPath + "/flags/hebrew.gif";
        public static string hun = "hun", hun_path = Application.StartupPath + "/flags/hungarian.gif";
        public static string ind = "ind", ind_path = Application.StartupPath + "/flags/indonesian.gif";
        public static string ita = "ita", ita_path = Application.StartupPath + "/flags/italian.gif";
        public static string nor = "nor", nor_path = Application.StartupPath + "/flags/norwegian.gif";
        public static string pol = "pol", pol_path = Application.StartupPath + "/flags/polish.gif";
        public static string por = "por", por_path = Application.StartupPath + "/flags/portuguese.gif";
        public static string bra = "bra", bra_path = Application.StartupPath + "/flags/Portuguese-br.gif";
        public static string rum = "rum", rum_path = Application.StartupPath + "/flags/romanian.gif";
        public static string rus = "rus", rus_path = Application.StartupPath + "/flags/russian.gif";
        public static string zaf = "zaf", zaf_path = Application.StartupPath + "/flags/serbian.gif";
        public static string slk = "slk", slk_path = Application.StartupPath + "/flags/slovak.gif";
        public static string slv = "slv", slv_path = Application.StartupPath + "/flags/slovenian.gif";
        public static string spa = "spa", spa_path = Application.StartupPath + "/flags/spanish.gif";
        public static string swe = "swe", swe_path = Application.StartupPath + "/flags/swedish.gif";
        public static string tur = "tur", tur_path = Application.StartupPath + "/flags/turkish.gif";
        public static string face_path = Application.StartupPath + "\\flags\\facebook.gif";
        public static string lupa_path = Application.StartupPath + "/flags/lupa.gif";

        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main(string[] args)
        {
            // The library settings are assigned before any other ShellMenu call, because
            // StartupCommand, Uninstall and AllMenuItems are all read after this point.
            ShellMenu.LicenseOwner = "Sample Owner";
            ShellMenu.LicenseKey = "LICENSE-KEY-PLACEHOLDER";
            ShellMenu.ApplicationName = "Subtitles";
            
            // Only the first argument is checked, and only for an exact case-sensitive match, so
            // "/Install" falls through to the startup-command branch.
            if (args.Length > 0 && args[0] == "/install") {
                // Uninstall runs before the items are added, so a reinstall builds the menu from a
                // fresh registration.
                ShellMenu.Uninstall();
                AddThisApplicationItemsToShellMenu();
            }
            else
            {
                if (args.Length > 0 && args[0] == "/uninstall")
                {
                    ShellMenu.Uninstall();
                }
                else
                {
                    // This branch is reached when a language item is clicked, since each of those
                    // commands is built with "com" as its first parameter.
                    if (ShellMenu.StartupCommand.IsIncludingArgument("com"))
                    {
                        // The page name joins the second startup argument (the language code the
                        // item supplied), the 16-character hex hash and the file name after the
                        // last directory separator. For example, "eng", hash bytes 00..01 and
                        // C:\v\a.avi give "hash-eng-0000000000000001-a.avi.htm". Only the first
                        // selected file is used.
                        Process.Start(
                            "http://www.moviecaptions.example/hash-" +
                            ShellMenu.StartupCommand.Arguments[1] + "-" +
                            ToHexadecimal(
                                ComputeMovieHash(
                                    ShellMenu.StartupCommand.FilesAddresses[0]
                                )) + "-" +
                            ShellMenu.StartupCommand.FilesAddresses[0].Substring(ShellMenu.StartupCommand.FilesAddresses[0].LastIndexOf(Path.DirectorySeparatorChar) + 1) + ".htm"
                            );

                    }
                }                
            }
        }

        /// <summary>
        /// Can be called on its own as well as from Main, so it sets the same library settings
        /// again before touching the menu collection.
        /// </summary>
        public static void AddThisApplicationItemsToShellMenu() {

            ShellMenu.LicenseOwner = "Sample Owner";
            ShellMenu.LicenseKey = "LICENSE-KEY-PLACEHOLDER";
            ShellMenu.ApplicationName = "Subtitles";
                        
            allMenuItems = ShellMenu.AllMenuItems;

            // Clearing first means that running the installer twice leaves one copy of each item
            // and does not stack duplicates.
            allMenuItems.Clear();
                                
                // Image.FromFile throws if a flag file is missing, which stops installation before
                // SaveChanges, so nothing from this run is saved.
                menuLookForSubtitles = allMenuItems.Add("Search subtitles", null, ShellMenuItemIcon.FromImage(Image.FromFile(lupa_path)), menuItemExtensions);

                //parametros que vao chamar com aspas duplas dá excessão ao run e portanto os parametros vao sem as aspas duplas:)
                List<String> parameters = new List<string>();
                // The list keeps the form ["com", code]: index 0 stays fixed, and each language
                // removes index 1 and appends its own code, so every command gets exactly two
                // parameters.
                parameters.Add("com");
                parameters.Add(ara);
                allMenuItems.Add("Arabic", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(ara_path)), null, menuLookForSubtitles);
                // RemoveAt(1) must come before Add; otherwise the list would grow to three entries
                // and the next item's code would land at index 2, where Main does not read it.
                parameters.RemoveAt(1);
                parameters.Add(bos);
                allMenuItems.Add("Bosnian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(bos_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(bul);
                allMenuItems.Add("Bulgarian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(bul_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(hrv);
                allMenuItems.Add("Croatian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(hrv_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(cze);
                allMenuItems.Add("Czech", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(cze_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(dan);
                allMenuItems.Add("Danish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(dan_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(nld);
                allMenuItems.Add("Dutch", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(nld_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(eng);
                allMenuItems.Add("English", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(eng_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(est);
                allMenuItems.Add("Estonian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(est_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(fsi);
                allMenuItems.Add("Farsi", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(fsi_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(fin);
                allMenuItems.Add("Finnish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(fin_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(fra);
                allMenuItems.Add("French", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(fra_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(deu);
                allMenuItems.Add("German", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(deu_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(grc);
                allMenuItems.Add("Greek", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(grc_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(isr);
                allMenuItems.Add("Hebrew", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(isr_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(hun);
                allMenuItems.Add("Hungarian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(hun_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(ind);
                allMenuItems.Add("Indonesian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(ind_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(ita);
                allMenuItems.Add("Italian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(ita_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(nor);
                allMenuItems.Add("Norwegian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(nor_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(pol);
                allMenuItems.Add("Polish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(pol_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(por);
                allMenuItems.Add("Portuguese", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(por_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(bra);
                allMenuItems.Add("Portuguese-br", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(bra_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(rum);
                allMenuItems.Add("Romanian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(rum_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(rus);
                allMenuItems.Add("Russian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(rus_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(zaf);
                allMenuItems.Add("Serbian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(zaf_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(slk);
                allMenuItems.Add("Slovak", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(slk_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(slv);
                allMenuItems.Add("Slovenian", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(slv_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(spa);
                allMenuItems.Add("Spanish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(spa_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(swe);
                allMenuItems.Add("Swedish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(swe_path)), null, menuLookForSubtitles);
                parameters.RemoveAt(1);
                parameters.Add(tur);
                allMenuItems.Add("Turkish", ShellMenuItemCommand.ToRunThisProgram(parameters), ShellMenuItemIcon.FromImage(Image.FromFile(tur_path)), null, menuLookForSubtitles);
                
            // Nothing above reaches the shell until SaveChanges persists the collection.
            allMenuItems.SaveChanges();

            // Starts the helper executable that sits beside this program; it is launched and not
            // waited on.
            Process.Start(Application.StartupPath + "\\shellmenu.exe");

            Process startPrcs = new Process();
            // Every process named "explorer" is killed so that the shell reloads its context-menu
            // handlers.
            foreach (Process prcs in Process.GetProcesses())
                if (prcs.ProcessName == "explorer")
                    prcs.Kill();
            // The five-second pause gives the system time to bring Explorer back on its own before
            // the check below.
            Thread.Sleep(5000);
            bool explorerRunning = false;
            foreach (Process prc in Process.GetProcesses())
                if (prc.ProcessName == "explorer")
                    explorerRunning = true;
            
            // Explorer is started by hand only when no explorer process exists after the wait,
            // which avoids running a second shell instance.
            if (!explorerRunning)
            {
                startPrcs.StartInfo.FileName = "explorer.exe";
                startPrcs.Start();
            }            
        }

        /// <summary>
        /// Joins the ToString() text of every element with no separator; an empty sequence gives
        /// "", and a null element throws NullReferenceException.
        /// </summary>
        static string ArrayToString(System.Collections.IEnumerable _arrayToConvert)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Object item in _arrayToConvert)
            {
                sb.Append(item.ToString());
            } return sb.ToString();
        }

        /// <summary>
        /// Calculates the movie hash for the given file.
        /// </summary>
        /// <param name="input">The file whose movie hash should be computed.</param>
        /// <returns>The movie hash of the given file.</returns>
        /// <exception cref="T:System.IO.IOException">When an I/O error occurs while reading the file.</exception>
        private static byte[] ComputeMovieHash(Stream input)
        {
            // The stream must support Length and Position, so it has to be seekable; the file size
            // is the starting value of the sum.
            long streamsize = input.Length;
            long lhash = streamsize;
            long i = 0;
            byte[] buffer = new byte[sizeof(long)];
            // Reads at most 8192 eight-byte words, which is the first 65536 bytes, and stops early
            // at end of file.
            while (i < 8192 && input.Read(buffer, 0, sizeof(long)) > 0)
            {
                i++;
                // Each word is read as a little-endian Int64 on x86 and added without overflow
                // checking, so the sum wraps modulo 2^64.
                lhash += BitConverter.ToInt64(buffer, 0);
            }

            // Seeks to the last 64 KiB. For a 100000-byte file that is offset 34464, and the loop
            // reads bytes 34464 to 99999. For files under 64 KiB the offset clamps to 0, so the
            // whole file is summed a second time.
            input.Position = Math.Max(0, streamsize - 65536);
            i = 0;
            while (i < 8192 && input.Read(buffer, 0, sizeof(long)) > 0)
            {
                i++;
                lhash += BitConverter.ToInt64(buffer, 0);
            }
            // The stream is closed here, so the Stream overload cannot be used on a stream that
            // the caller still needs afterwards.
            input.Close();
            byte[] result = BitConverter.GetBytes(lhash);
            // Reversing the bytes puts the most significant byte first, so the hex string reads as
            // the 64-bit number written in normal order.
            Array.Reverse(result);

            return result;
        }

        /// <summary>
        /// Calculates the movie hash for the given file.
        /// </summary>
        /// <param name="filename">The path to the file whose movie hash should be computed.</param>
        /// <returns>The movie hash of the given file.</returns>
        /// <exception cref="T:System.IO.IOException">When an I/O error occurs while reading the file.</exception>
        private static byte[] ComputeMovieHash(string filename)
        {
            // Opens the file read-only. File-not-found and access errors propagate to Main, which
            // does not catch them, so a click on an unreadable file ends the process without
            // opening any page.
            using (Stream input = File.OpenRead(filename))
            {
                return ComputeMovieHash(input);
            }
        }

        private static String ToHexadecimal(byte[] bytes)
        {
            StringBuilder stb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte with a leading zero, so the 8-byte
                // hash always gives 16 characters, and byte 0x0A becomes "0a".
                stb.Append(bytes[i].ToString("x2"));
            }
            return stb.ToString();
        }
    }
}
