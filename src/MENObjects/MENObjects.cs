/*
 * Reads a text menu definition line by line and turns its entries into menu objects. GetLineInfo
 * classifies each trimmed line by its leading keyword, and any line that starts with no keyword
 * counts as an attribute line. The constructors take the current header line and the shared reader
 * by reference, consume the lines that belong to their entry, and leave in the line variable the
 * last line they looked at, so the caller knows where to resume. An object counts as usable only
 * when mIsRead is true.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MENObjects
{
    /// <summary>
    /// NONE marks lines to skip (empty, "!" comments, separators). UNKNOWN marks every line that
    /// starts with no keyword, which the parsers treat as an attribute or label line.
    /// </summary>
    public enum MENKeyWord { UNKNOWN, NONE, TOP_MENU, END_OF_TOP_MENU, MENU, END_OF_MENU, CASCADE_BUTTON, TOGGLE_BUTTON, BUTTON }

    public class MENObject
    {
        public string mID = string.Empty;
        public string mLabel = string.Empty;
        /// <summary>
        /// Set only after an entry has been parsed completely, and the parser keeps only such
        /// objects.
        /// </summary>
        public bool mIsRead = false;

        /// <summary>
        /// Matching is a case-sensitive prefix test with no trimming, so callers must trim first. A
        /// line with leading spaces comes back UNKNOWN, and "MENUX" still counts as MENU.
        /// </summary>
        public static MENKeyWord GetLineInfo(string line)
        {
            if (line == null || line.Length == 0 || line.StartsWith("!") || line.StartsWith("SEPARATOR"))
                return MENKeyWord.NONE;
            else if (line.StartsWith("TOP_MENU"))
                return MENKeyWord.TOP_MENU;
            else if (line.StartsWith("END_OF_TOP_MENU"))
                return MENKeyWord.END_OF_TOP_MENU;
            else if (line.StartsWith("MENU"))
                return MENKeyWord.MENU;
            else if (line.StartsWith("END_OF_MENU"))
                return MENKeyWord.END_OF_MENU;
            else if (line.StartsWith("CASCADE_BUTTON"))
                return MENKeyWord.CASCADE_BUTTON;
            else if (line.StartsWith("TOGGLE_BUTTON"))
                return MENKeyWord.TOGGLE_BUTTON;
            else if (line.StartsWith("BUTTON"))
                return MENKeyWord.BUTTON;
            else
                return MENKeyWord.UNKNOWN;
        }
    }

    public class CascadeButton : MENObject
    {
        /// <summary>
        /// Stays null unless the label line was read, so AddSubObject works only on objects whose
        /// mIsRead is true.
        /// </summary>
        public List<MENObject> mSubObjects;

        /// <summary>
        /// Consumes the header and exactly one following line, which must hold the label.
        /// </summary>
        public CascadeButton(ref string line, ref StreamReader reader)
        {
            if (MENObject.GetLineInfo(line) != MENKeyWord.CASCADE_BUTTON)
                return;

            // Collapsing runs of spaces makes Split give one token per word: "CASCADE_BUTTON  c1"
            // gives ["CASCADE_BUTTON", "c1"].
            while (line.Contains("  "))
                line = line.Replace("  ", " ");

            if (!line.Contains(" "))
            {
                Console.WriteLine("Invalid CascadeButton: " + line);
                return;
            }
            string[] values = line.Split(' ');
            if (values.Length < 2)
            {
                Console.WriteLine("Invalid CascadeButton: " + line);
                return;
            }
            this.mID = values[1];
            
            // At end of file line becomes null. GetLineInfo(null) returns NONE, so the test below
            // stops before calling Contains.
            if ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                while (line.Contains("  "))
                    line = line.Replace("  ", " ");
            }

            // The label line's key is not checked, only that it is a non-keyword line with a
            // space. On failure the offending line stays in line for the caller to examine again.
            if (MENObject.GetLineInfo(line) != MENKeyWord.UNKNOWN || !line.Contains(" "))
            {
                Console.WriteLine("Invalid CascadeButton (" + this.mID + "): " + line);
                return;
            }
            // For "LABEL Open file" the label is "Open file".
            this.mLabel = line.Substring(line.IndexOf(' ') + 1);
            this.mSubObjects = new List<MENObject>();
            this.mIsRead = true;
        }

        public void AddSubObject(MENObject sub)
        {
            // MENObject does not override Equals, so this skips only the same instance added
            // twice.
            if (!this.mSubObjects.Contains(sub))
                this.mSubObjects.Add(sub);
        }
    }

    public class Button : MENObject
    {
        public string mMessage = string.Empty;
        public string mSynonyms = string.Empty;
        public string mHelp = string.Empty;
        public string mHelpTCIN = string.Empty;
        public string mBitmap = string.Empty;
        public string mAccelerator = string.Empty;
        public string mActions = string.Empty;
        public string mHint = string.Empty;
        public string mPopupLabel = string.Empty;
        public string mPopupMessage = string.Empty;

        /// <summary>
        /// Lets ToggleButton build itself without running the Button header parsing.
        /// </summary>
        protected Button()
        {
        }

        public Button(ref string line, ref StreamReader reader)
        {
            try
            {
                if (MENObject.GetLineInfo(line) != MENKeyWord.BUTTON)
                    return;

                while (line.Contains("  "))
                    line = line.Replace("  ", " ");

                if (!line.Contains(" "))
                {
                    Console.WriteLine("Invalid Button: " + line);
                    return;
                }
                string[] values = line.Split(' ');
                if (values.Length < 2)
                {
                    Console.WriteLine("Invalid Button: " + line);
                    return;
                }

                // For "BUTTON b1 PRIMARY=save,x" the ID becomes "save", taken from between '=' and
                // the first ','. For "PRIMARY=,x" the substring is empty and the ID falls back to
                // "b1".
                if (values.Length == 3 && values[2].StartsWith("PRIMARY=") && values[2].Contains(","))
                {
                    this.mID = values[2].Substring(values[2].IndexOf("=") + 1, values[2].IndexOf(",") - values[2].IndexOf("=") - 1);
                    if (this.mID.Length == 0)
                        this.mID = values[1];
                }
                else
                    this.mID = values[1];

                // Any non-UNKNOWN line ends the attribute block, including a blank line, a comment
                // or a separator. That line is left in line for the caller, or null at end of
                // file.
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    while (line.Contains("  "))
                        line = line.Replace("  ", " ");

                    if (MENObject.GetLineInfo(line) != MENKeyWord.UNKNOWN)
                        break;

                    // The first word is the key and the rest is the value. Lines without a space
                    // are ignored.
                    if (line.Contains(" "))
                        this.SetInformation(line.Substring(0, line.IndexOf(' ')), line.Substring(line.IndexOf(' ') + 1));
                }
                // A button with no LABEL attribute is not marked as read and is dropped by the
                // caller.
                if (this.mID.Length > 0 && this.mLabel.Length > 0)
                    this.mIsRead = true;
            }
            catch (Exception ex)
            {
                // mIsRead is set only after the loop, so an exception leaves it false.
                Console.WriteLine("Invalid Button: " + ex.ToString());
            }
        }

        /// <summary>
        /// Keys match exactly and are case-sensitive. A repeated key overwrites the earlier value.
        /// An unrecognized key changes nothing and returns false.
        /// </summary>
        public bool SetInformation(string type, string value)
        {
            if (type == "BUTTON")
                this.mID = value;
            else if (type == "LABEL")
                this.mLabel = value;
            else if (type == "MESSAGE")
                this.mMessage = value;
            else if (type == "SYNONYMS")
                this.mSynonyms = value;
            else if (type == "HELP")
                this.mHelp = value;
            else if (type == "HELP_TCIN")
                this.mHelpTCIN = value;
            else if (type == "BITMAP")
                this.mBitmap = value;
            else if (type == "ACCELERATOR")
                this.mAccelerator = value;
            else if (type == "ACTIONS")
                this.mActions = value;
            else if (type == "HINT")
                this.mHint = value;
            else if (type == "POPUP_LABEL")
                this.mPopupLabel = value;
            else if (type == "POPUP_MESSAGE")
                this.mPopupMessage = value;
            else
                return false;
            return true;
        }
    }

    /// <summary>
    /// Parses exactly like Button but expects the TOGGLE_BUTTON keyword. Because it derives from
    /// Button, the writer outputs it as a plain button.
    /// </summary>
    public class ToggleButton : Button
    {
        public ToggleButton(ref string line, ref StreamReader reader)
        {
            try
            {
                if (MENObject.GetLineInfo(line) != MENKeyWord.TOGGLE_BUTTON)
                    return;

                while (line.Contains("  "))
                    line = line.Replace("  ", " ");

                if (!line.Contains(" "))
                {
                    Console.WriteLine("Invalid ToggleButton: " + line);
                    return;
                }
                string[] values = line.Split(' ');
                if (values.Length < 2)
                {
                    Console.WriteLine("Invalid ToggleButton: " + line);
                    return;
                }

                // Same PRIMARY= rule as Button: "PRIMARY=save,x" gives "save", and an empty result
                // falls back to the second token.
                if (values.Length == 3 && values[2].StartsWith("PRIMARY=") && values[2].Contains(","))
                {
                    this.mID = values[2].Substring(values[2].IndexOf("=") + 1, values[2].IndexOf(",") - values[2].IndexOf("=") - 1);
                    if (this.mID.Length == 0)
                        this.mID = values[1];
                }
                else
                    this.mID = values[1];

                // Stops on the first keyword, blank, comment or separator line and leaves it in
                // line for the caller.
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    while (line.Contains("  "))
                        line = line.Replace("  ", " ");

                    if (MENObject.GetLineInfo(line) != MENKeyWord.UNKNOWN)
                        break;

                    if (line.Contains(" "))
                        this.SetInformation(line.Substring(0, line.IndexOf(' ')), line.Substring(line.IndexOf(' ') + 1));
                }
                if (this.mID.Length > 0 && this.mLabel.Length > 0)
                    this.mIsRead = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Invalid ToggleButton: " + ex.ToString());
            }
        }
    }
}
