/*
 * Converts a menu definition file, given as the first argument, into a flat text file of
 * depth-prefixed entries, given as the second. ParseMENFile collects the entries of the TOP_MENU
 * block as roots and the entries of each named MENU block in a map. It then attaches each named
 * menu's entries to the cascade whose ID equals the menu name. WriteRaw walks the roots, and
 * WriteRecursive descends through the cascades, writing one line per entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MENObjects;

namespace MNUCreator
{
    class Program
    {
        static void Main(string[] args)
        {
            // Anything other than exactly two arguments prints the usage and exits.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: " + Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location) + " \"PATH_OF_MEN_FILE\" \"PATH_OF_TARGET_RAW_FILE\"");
                return;
            }

            string menFile = args[0];
            string rawFile = args[1];

            if (!File.Exists(menFile))
            {
                Console.WriteLine("MEN-file " + menFile + " does not exist! => Cancel");
                return;
            }

            int longestLabel = 0;
            List<MENObject> menus = ParseMENFile(menFile, out longestLabel);
            // The count covers only TOP_MENU entries, not the entries of named menus.
            Console.WriteLine("Mainmenu Entries parsed: " + menus.Count);

            // With no top-level entries the target file is not created or overwritten.
            if (menus.Count > 0)
                WriteRaw(rawFile, menus);
        }

        private static List<MENObject> ParseMENFile(string menFile, out int longestLabel)
        {
            longestLabel = 0;
            List<MENObject> result = new List<MENObject>();
            if (!File.Exists(menFile))
                return result;

            // Read cascades from both kinds of block are collected here so they can be linked to
            // named menus once the whole file has been read.
            List<CascadeButton> cascadeButtons = new List<CascadeButton>();
            Dictionary<string, List<MENObject>> menus = new Dictionary<string, List<MENObject>>();

            FileStream fS = null;
            StreamReader sR = null;
            try
            {
                fS = new FileStream(menFile, FileMode.Open, FileAccess.Read);
                sR = new StreamReader(fS, Encoding.Default);

                string line = string.Empty;
                while ((line = sR.ReadLine()) != null)
                {
                    line = line.Trim();
                    while (line.Contains("  "))
                        line = line.Replace("  ", " ");

                    // Lines outside a block that are neither TOP_MENU nor MENU, such as stray END_
                    // lines or attributes, match no branch and are ignored.
                    if (MENObject.GetLineInfo(line) == MENKeyWord.NONE)
                        continue;
                    else if (MENObject.GetLineInfo(line) == MENKeyWord.TOP_MENU)
                    {
                        // Starts on the TOP_MENU line itself, which takes the else branch below
                        // and advances. The loop ends at END_OF_TOP_MENU or end of file, and the
                        // outer loop then reads past that line.
                        while (line != null && MENObject.GetLineInfo(line.Trim()) != MENKeyWord.END_OF_TOP_MENU)
                        {
                            line = line.Trim();

                            MENObject obj = null;
                            if (MENObject.GetLineInfo(line) == MENKeyWord.CASCADE_BUTTON)
                                obj = new CascadeButton(ref line, ref sR);
                            else if (MENObject.GetLineInfo(line) == MENKeyWord.BUTTON)
                                obj = new Button(ref line, ref sR);
                            else if (MENObject.GetLineInfo(line) == MENKeyWord.TOGGLE_BUTTON)
                                obj = new ToggleButton(ref line, ref sR);
                            else
                            {
                                // A line read here is trimmed at the top of the next pass. The
                                // loop condition trims separately for its own test.
                                line = sR.ReadLine();
                                continue;
                            }

                            // Entries that failed to parse are dropped but still move the reader
                            // forward.
                            if (obj != null && obj.mIsRead)
                            {
                                if (obj is CascadeButton)
                                    cascadeButtons.Add((CascadeButton)obj);
                                result.Add(obj);
                                if (obj.mLabel.Length > longestLabel)
                                    longestLabel = obj.mLabel.Length;
                            }
                            // Button and ToggleButton leave the next keyword line in line. A read
                            // cascade ends on its label line and a header with no ID on itself, so
                            // the loop goes on from the line after it.
                            if (obj.mID.Length == 0 || (obj is CascadeButton && obj.mIsRead))
                                line = sR.ReadLine();
                        }
                    }
                    else if (MENObject.GetLineInfo(line) == MENKeyWord.MENU)
                    {
                        if (!line.Contains(" "))
                        {
                            Console.WriteLine("Invalid Menu: " + line);
                            continue;
                        }
                        string[] values = line.Split(' ');
                        if (values.Length < 2)
                        {
                            Console.WriteLine("Invalid Menu: " + line);
                            continue;
                        }
                        // For "MENU file_menu" the name is "file_menu".
                        string menu = values[1];
                        List<MENObject> menuObjects = new List<MENObject>();
                        // A repeated MENU name appends to the existing list instead of replacing
                        // it.
                        if (menus.ContainsKey(menu))
                        {
                            Console.WriteLine("Double defines Menu: " + menu);
                            menuObjects = menus[menu];
                        }
                        else
                            menus.Add(menu, menuObjects);

                        // Same dispatch as the TOP_MENU loop, but entries go into this menu's
                        // list.
                        while (line != null && MENObject.GetLineInfo(line.Trim()) != MENKeyWord.END_OF_MENU)
                        {
                            line = line.Trim();

                            MENObject obj = null;
                            if (MENObject.GetLineInfo(line) == MENKeyWord.CASCADE_BUTTON)
                                obj = new CascadeButton(ref line, ref sR);
                            else if (MENObject.GetLineInfo(line) == MENKeyWord.BUTTON)
                                obj = new Button(ref line, ref sR);
                            else if (MENObject.GetLineInfo(line) == MENKeyWord.TOGGLE_BUTTON)
                                obj = new ToggleButton(ref line, ref sR);
                            else
                            {
                                line = sR.ReadLine();
                                continue;
                            }

                            if (obj != null && obj.mIsRead)
                            {
                                if (obj is CascadeButton)
                                    cascadeButtons.Add((CascadeButton)obj);
                                menuObjects.Add(obj);
                                if (obj.mLabel.Length > longestLabel)
                                    longestLabel = obj.mLabel.Length;
                            }
                            if (obj.mID.Length == 0 || (obj is CascadeButton && obj.mIsRead))
                                line = sR.ReadLine();
                        }
                    }
                }

                // Linking after the whole file has been read means a menu may appear before or
                // after the cascade that names it. Only the first cascade with a matching ID gets
                // the entries, and a menu with no matching cascade is never written. Nested
                // cascades inside a menu share the same objects, which gives the deeper levels.
                foreach (string menu in menus.Keys)
                {
                    foreach (CascadeButton cascade in cascadeButtons)
                    {
                        if (menu == cascade.mID)
                        {
                            foreach (MENObject obj in menus[menu])
                                cascade.AddSubObject(obj);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever was parsed before the error is still returned, possibly without the
                // menu linking.
                Console.WriteLine("Error ParseMENFile: " + ex.ToString());
            }

            // Closing here, after the catch, runs on both the success path and the error path.
            if (sR != null)
                sR.Close();
            if (fS != null)
                fS.Close();
            return result;
        }

        private static bool WriteRaw(string rawFile, List<MENObject> menus)
        {
            StreamWriter sW = null;
            try
            {
                // Passing false overwrites any existing file.
                sW = new StreamWriter(rawFile, false, Encoding.Default);
                foreach (MENObject menu in menus)
                    WriteRecursive(ref sW, 0, menu);

                sW.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error WriteRaw: " + ex.ToString());
                if (sW != null)
                    sW.Close();
                // The caller ignores this result, so a write failure shows only in the console
                // message.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes "depth|label" for a cascade, then its children at depth + 1. Writes
        /// "depth|label|ID" for a button, adding "|message" when the message is non-empty. Objects
        /// of any other type write nothing.
        /// </summary>
        private static void WriteRecursive(ref StreamWriter writer, int ebene, MENObject obj)
        {
            if (obj is CascadeButton)
            {
                // A top-level cascade labelled "File" gives "0|File".
                writer.WriteLine(ebene.ToString() + '|' + obj.mLabel);
                foreach (MENObject subObj in ((CascadeButton)obj).mSubObjects)
                    WriteRecursive(ref writer, ebene + 1, subObj);
            }
            else if (obj is Button)
            {
                Button sObj = (Button)obj;
                string message = string.Empty;
                if (sObj.mMessage.Length > 0)
                    message = '|' + sObj.mMessage.Replace('\n', ' ').Replace('\r', ' ');
                // At depth 1, label "Open", ID "open_cmd" and message "Open a file" give
                // "1|Open|open_cmd|Open a file".
                writer.WriteLine(ebene.ToString() + '|' + sObj.mLabel + '|' + sObj.mID + message);
            }
        }
    }
}
