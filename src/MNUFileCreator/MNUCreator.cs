/*
 * Runs once, about a second after the extension loads, and sets up two files under
 * CaldeVioler\Applications in the user's profile folder. The first is a partial customization file
 * with a ribbon tab, a panel and a pull-down menu for four toggle commands. The second is a text
 * command list gathered from every pop menu in the main customization file and its partial files.
 * A Windows Forms timer defers the work; its only tick disposes the timer and builds each file
 * only if that file is missing. The ribbon path saves the new section, registers it with the main
 * file, adds it to every workspace, then saves and reloads through queued commands. The list path
 * parses the menus into a tree of CommandMenu nodes and writes it recursively, padding names to
 * one column.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace MNUFileCreator
{
    /// <summary>
    /// Loaded as an AutoCAD extension application: Initialize runs when the assembly loads, and
    /// Terminate runs when it unloads (it does nothing here).
    /// </summary>
    public class MNUCreator : IExtensionApplication
    {
        /*************************************/

        #region === [Region] toggle TOGGLE SCROLLING [Start] ======================

        private const string MACRO_SCROLL_ID = "SC_Toggle_Scroll_Mode";
        /// <summary>
        /// ID and command are the same string. The command string becomes the macro's command, and
        /// CreateRibbonAndMenuButton compares it against existing macros to decide whether to skip.
        /// </summary>
        private const string MACRO_SCROLL_Command = "SC_Toggle_Scroll_Mode";
        private const string MACRO_SCROLL_Text = "Scroll Trees and Lists";
        /// <summary>
        /// A bare file name, resolved against the folder of this assembly. If no such file exists
        /// there, the button gets no image.
        /// </summary>
        private const string MACRO_SCROLL_Img = "SC_Scroll.png";
        /// <summary>
        /// The help text is used as the macro help, and also as the ribbon button's key tip and
        /// tooltip title.
        /// </summary>
        private const string MACRO_SCROLL_Help = "Enables scrolling in trees and lists with the SpaceMouse";


        #endregion === [Region] toggle TOGGLE SCROLLING [End] =======================

        /*************************************/

        #region === [Region] CHANGE ROTATION CENTER [Start] ======================

        private const string MACRO_ROTCENTER_ID = "SC_Toggle_Rotation_Center";
        private const string MACRO_ROTCENTER_Command = "SC_Toggle_Rotation_Center";
        private const string MACRO_ROTCENTER_Text = "Use Selection as Rotation Center";
        private const string MACRO_ROTCENTER_Img = "SC_RotCenter.png";
        private const string MACRO_ROTCENTER_Help = "Rotate around the selected object";


        #endregion === [Region] CHANGE ROTATION CENTER [End] =======================

        /*************************************/

        #region === [Region] CHANGE ROTATION MODE [Start] ======================

        private const string MACRO_ROTAXIS_ID = "SC_Toggle_Rotation_Axis";
        private const string MACRO_ROTAXIS_Command = "SC_Toggle_Rotation_Axis";
        private const string MACRO_ROTAXIS_Text = "Use Selected Line as Rotation Axis";
        private const string MACRO_ROTAXIS_Img = "SC_RotAxis.png";
        private const string MACRO_ROTAXIS_Help = "Rotate around the selected line";

        #endregion === [Region] CHANGE ROTATION MODE [END] =======================     

        /*************************************/

        #region === [Region] Object Movement [Start] ======================

        private const string MACRO_MOVE_ID = "SC_Toggle_Object_Move_Mode";
        private const string MACRO_MOVE_Command = "SC_Toggle_Object_Move_Mode";
        private const string MACRO_MOVE_Text = "Move Selected Object";
        private const string MACRO_MOVE_Img = "SC_MoveMode.png";
        private const string MACRO_MOVE_Help = "Activate object movement"; 

        #endregion === [Region] Object Movement [End] =======================

        /// <summary>
        /// Set to null after the first tick, so it exists only between Initialize and that tick.
        /// </summary>
        private System.Windows.Forms.Timer menuTimer;

        /// <summary>
        /// Does not do the work itself; it only starts the timer. Any exception while creating the
        /// timer is shown in an error message box instead of propagating to AutoCAD.
        /// </summary>
        public void Initialize()
        {
            try
            {
                menuTimer = new System.Windows.Forms.Timer();
                // 1000 ms, so the single tick fires about one second after loading.
                menuTimer.Interval = 1000;
                menuTimer.Tick += new EventHandler(menuTimer_Tick);
                menuTimer.Start();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Exception in MNUCreator:\n" + ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }


        public void Terminate()
        {
        }

        /// <summary>
        /// Stopping and disposing the timer first makes the body run once, even though a timer
        /// would keep ticking.
        /// </summary>
        private void menuTimer_Tick(object sender, EventArgs e)
        {
            menuTimer.Stop();
            menuTimer.Dispose();
            menuTimer = null;

            // 1st - CaldeVio.cuix
            string filePath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "CaldeVioler\\Applications");
            filePath = Path.Combine(filePath, "CaldeVio.cuix");
            // Because of this existence check, an existing file is never rebuilt; deleting it
            // makes the next load create it again.
            if (!File.Exists(filePath)) CreateRibbonsAndMenus(filePath);

            // 2nd - autocad.mnu
            filePath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "CaldeVioler\\Applications");
            filePath = Path.Combine(filePath, "autocad.mnu");
            // Checked and created independently of the customization file, so a failure there does
            // not stop this step.
            if (!File.Exists(filePath)) CreateMNUFile(filePath);
        }

        /// <summary>
        /// Builds the partial customization section in memory through lookup-or-create steps for
        /// the tab, panel, tab-to-panel link, menu and buttons, then saves it to scCuiFile. It then
        /// hooks the section into the main file and its workspaces, and finally calls saveCui to
        /// save and reload. Every error ends in a message box.
        /// </summary>
        private void CreateRibbonsAndMenus(string scCuiFile)
        {
            string panelRibbonSource = "CaldeVio";

            // Repeats the caller's check, so a direct call also never overwrites an existing file.
            if (File.Exists(scCuiFile)) return;

            try
            {
                // MENUNAME gives the main customization file without its extension. If the .cuix
                // file built from it is not found, nothing is created and nothing is saved.
                string sMainCuiName = string.Format("{0}.cuix", Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUNAME"));
                if (!File.Exists(sMainCuiName)) return;

                var mainCS = new Autodesk.AutoCAD.Customization.CustomizationSection(sMainCuiName);

                // A new, separate section. The lookups below run against it, and their create
                // branches are what fill it; the lookups keep a step from adding a second copy of
                // the same element.
                Autodesk.AutoCAD.Customization.CustomizationSection csScc = new Autodesk.AutoCAD.Customization.CustomizationSection();
                if (mainCS != null && csScc != null)
                {
                    // The menu group name "CaldeVio" is also the base for every element ID:
                    // CaldeVio_TabID, CaldeVio_PanelID, CaldeVio_TAB_PANEL and CaldeVio_MenuID.
                    csScc.MenuGroupName = panelRibbonSource;

                    Autodesk.AutoCAD.Customization.RibbonPanelSource panelSrc = null;
                    Autodesk.AutoCAD.Customization.RibbonRowPanel panelSrcBtn1 = null;
                    Autodesk.AutoCAD.Customization.RibbonRowPanel panelSrcBtn2 = null;

                    Autodesk.AutoCAD.Customization.RibbonTabSource tabSrc = null;

                    foreach (Autodesk.AutoCAD.Customization.RibbonTabSource tab in csScc.MenuGroup.RibbonRoot.RibbonTabSources)
                    {
                        if (tab.Id == panelRibbonSource + "_TabID")
                        {
                            tabSrc = tab;
                            break;
                        }
                    }

                    if (tabSrc == null)
                    {
                        tabSrc = new Autodesk.AutoCAD.Customization.RibbonTabSource(csScc.MenuGroup.RibbonRoot);
                        // Chained assignments give Text and Name the same value, and Id and
                        // ElementID the value "CaldeVio_TabID"; the alias is the upper-case name.
                        tabSrc.Text = tabSrc.Name = panelRibbonSource;
                        tabSrc.ElementID = tabSrc.Id = tabSrc.Name + "_TabID";
                        tabSrc.Aliases.Add(tabSrc.Name.ToUpper());
                        csScc.MenuGroup.RibbonRoot.RibbonTabSources.Add(tabSrc);
                    }

                    // If an existing panel is found here, panelSrcBtn1 and panelSrcBtn2 stay null.
                    // The buttons then get only menu entries, because CreateRibbonAndMenuButton
                    // skips the ribbon part for a null row panel.
                    foreach (Autodesk.AutoCAD.Customization.RibbonPanelSource panelSource in csScc.MenuGroup.RibbonRoot.RibbonPanelSources)
                    {
                        if (panelSource.Id == panelRibbonSource + "_PanelID")
                        {
                            panelSrc = panelSource;
                            foreach(Autodesk.AutoCAD.Customization.RibbonItem item in panelSrc.Items){
                                System.Windows.Forms.MessageBox.Show(item.GetType().ToString());
                            }
                            break;
                        }
                    }

                    if (panelSrc == null)
                    {
                        // Create Controls Test Panel
                        panelSrc = new Autodesk.AutoCAD.Customization.RibbonPanelSource(csScc.MenuGroup.RibbonRoot);
                        panelSrc.Text = panelSrc.Name = panelRibbonSource;
                        panelSrc.ElementID = panelSrc.Id = panelSrc.Name + "_PanelID";
                        csScc.MenuGroup.RibbonRoot.RibbonPanelSources.Add(panelSrc);

                        // Layout: one row holding two row panels side by side. The order of the
                        // calls further down puts the scroll and move buttons into the first
                        // panel, and the rotation center and axis buttons into the second.
                        Autodesk.AutoCAD.Customization.RibbonRow panelRow = new Autodesk.AutoCAD.Customization.RibbonRow();
                        panelSrc.Items.Add(panelRow);

                        panelSrcBtn1 = new Autodesk.AutoCAD.Customization.RibbonRowPanel(panelSrc);
                        panelRow.Items.Add(panelSrcBtn1);

                        panelSrcBtn2 = new Autodesk.AutoCAD.Customization.RibbonRowPanel(panelSrc);
                        panelRow.Items.Add(panelSrcBtn2);
                    }

                    if (panelSrc != null && tabSrc != null)
                    {
                        // Here found means "no reference yet": it turns false when a reference in
                        // the tab already points at this panel, and only a true value adds a new
                        // reference.
                        bool found = true;

                        foreach (Autodesk.AutoCAD.Customization.RibbonPanelSourceReference panelSourceRef in tabSrc.Items)
                        {
                            if (panelSourceRef.PanelId == panelSrc.ElementID)
                            {
                                found = false;
                                break;
                            }
                        }

                        if (found)
                        {
                            Autodesk.AutoCAD.Customization.RibbonPanelSourceReference PanelSourceRef = new Autodesk.AutoCAD.Customization.RibbonPanelSourceReference(tabSrc);
                            PanelSourceRef.PanelId = panelSrc.ElementID;
                            PanelSourceRef.ElementID = panelRibbonSource + "_TAB_PANEL";
                            tabSrc.Items.Add(PanelSourceRef);
                        }
                    }

                    // The menu is matched by name, not by its element ID.
                    Autodesk.AutoCAD.Customization.PopMenu popMenu = null;
                    foreach (Autodesk.AutoCAD.Customization.PopMenu pm in csScc.MenuGroup.PopMenus)
                    {
                        if (pm.Name == panelRibbonSource)
                        {
                            popMenu = pm;
                            break;
                        }
                    }
                    if (popMenu == null)
                    {
                        System.Collections.Specialized.StringCollection alias = new System.Collections.Specialized.StringCollection();
                        alias.Add(panelRibbonSource.ToUpper());
                        // Built with the section's menu group as its parent; its alias is the
                        // upper-case group name.
                        popMenu = new Autodesk.AutoCAD.Customization.PopMenu(panelRibbonSource, alias, panelRibbonSource, csScc.MenuGroup);
                        popMenu.ElementID = panelRibbonSource + "_MenuID";
                    }

                    Autodesk.AutoCAD.Customization.MacroGroup macGroup = null;
                    if (panelSrc != null)
                    {
                        // first add macro to panel source
                        if (csScc.MenuGroup.MacroGroups.Count == 0)
                            macGroup = new Autodesk.AutoCAD.Customization.MacroGroup("CaldeVioler_MacGroup", csScc.MenuGroup);

                        // The first group in the collection is used whether it was just
                        // constructed or already existed, so the collection is expected to hold at
                        // least one group at this point.
                        macGroup = csScc.MenuGroup.MacroGroups[0];

                        // Each call returns early if a macro with the same command already exists,
                        // so repeated runs add no second copy of a button or menu item.
                        CreateRibbonAndMenuButton(panelSrcBtn1, popMenu, macGroup, MACRO_SCROLL_ID, MACRO_SCROLL_Command, MACRO_SCROLL_Text, MACRO_SCROLL_Help, MACRO_SCROLL_Img);
                        CreateRibbonAndMenuButton(panelSrcBtn2, popMenu, macGroup, MACRO_ROTCENTER_ID, MACRO_ROTCENTER_Command, MACRO_ROTCENTER_Text, MACRO_ROTCENTER_Help, MACRO_ROTCENTER_Img);
                        CreateRibbonAndMenuButton(panelSrcBtn2, popMenu, macGroup, MACRO_ROTAXIS_ID, MACRO_ROTAXIS_Command, MACRO_ROTAXIS_Text, MACRO_ROTAXIS_Help, MACRO_ROTAXIS_Img);
                        CreateRibbonAndMenuButton(panelSrcBtn1, popMenu, macGroup, MACRO_MOVE_ID, MACRO_MOVE_Command, MACRO_MOVE_Text, MACRO_MOVE_Help, MACRO_MOVE_Img);

                    }

                    // Saved before registration, at the same path that the tick handler checks
                    // next time. An exception after this line still leaves the file in place, so
                    // it is not recreated.
                    csScc.SaveAs(scCuiFile);

                    // Adds the path only once, so the main file never lists this partial file
                    // twice.
                    if (!mainCS.PartialCuiFiles.Contains(scCuiFile))
                        mainCS.PartialCuiFiles.Add(scCuiFile);

                    // Holds only the new section. FindTabSource resolves workspace tab references
                    // against it, so references into other files come back null and are passed
                    // over.
                    Collection<Autodesk.AutoCAD.Customization.CustomizationSection> CustomSections = new Collection<Autodesk.AutoCAD.Customization.CustomizationSection>();
                    CustomSections.Add(csScc);

                    foreach (Autodesk.AutoCAD.Customization.Workspace workspace in mainCS.Workspaces)
                    {
                        // Each workspace is checked on its own, so the tab and the menu are added
                        // only where they are missing.
                        bool found = true;
                        // Running through the tabs to add to the workspace (in case tab is not inside the current workspace)
                        foreach (Autodesk.AutoCAD.Customization.WSRibbonTabSourceReference tabsourceref in workspace.WorkspaceRibbonRoot.WorkspaceTabs)
                        {
                            Autodesk.AutoCAD.Customization.RibbonTabSource rts = tabsourceref.FindTabSource(CustomSections);
                            if (rts != null && rts.Id == tabSrc.Id)
                            {
                                found = false;
                                break;
                            }
                        }

                        if (found)
                        {
                            // add the RibbonTabSourceReference to the workspaceRibbonRoot  
                            Autodesk.AutoCAD.Customization.WSRibbonTabSourceReference wsRef = Autodesk.AutoCAD.Customization.WSRibbonTabSourceReference.Create(tabSrc);

                            wsRef.SetParent(workspace.WorkspaceRibbonRoot);
                            workspace.WorkspaceRibbonRoot.WorkspaceTabs.Add(wsRef);
                        }

                        // Reset before the menu check, because the tab check above may have left
                        // it false.
                        found = true;
                        foreach (Autodesk.AutoCAD.Customization.WorkspacePopMenu pm in workspace.WorkspacePopMenus)
                        {
                            if (pm != null && pm.PopMenuID == popMenu.ElementID)
                            {
                                found = false;
                                break;
                            }
                        }
                        if (found)
                        {
                            Autodesk.AutoCAD.Customization.WorkspacePopMenu wsPopMenu = new Autodesk.AutoCAD.Customization.WorkspacePopMenu(workspace, popMenu);
                            wsPopMenu.Display = 1;

                            // Adding the menu to the workspace (Add it before Window and Help if possible)
                            if (workspace.WorkspacePopMenus.IndexOf(wsPopMenu) == workspace.WorkspacePopMenus.Count - 1 && workspace.WorkspacePopMenus.Count > 2)
                            {
                                // Moving the menu just before the window menu
                                workspace.WorkspacePopMenus.Remove(wsPopMenu);
                                // Example: with five entries and the new one at index 4, removing
                                // it leaves four, and inserting at 4-2=2 gives [0,1,new,2,3], just
                                // before the two entries that were last. This runs only when the
                                // new entry sits last and there are more than two entries.
                                workspace.WorkspacePopMenus.Insert(workspace.WorkspacePopMenus.Count - 2, wsPopMenu);
                            }
                        }
                    }
                    // Saves the main section, not csScc; the partial file was saved above.
                    saveCui(mainCS);
                }
            }
            catch (System.Exception ex)
            {
                // Shows the full exception text; whatever was saved before the failure stays on
                // disk.
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Creates one macro with its image, one large ribbon button in its own new row, and one
        /// menu item. It returns early when the macro group is missing or a macro with the same
        /// command already exists.
        /// </summary>
        private static void CreateRibbonAndMenuButton(Autodesk.AutoCAD.Customization.RibbonRowPanel panelSrc, Autodesk.AutoCAD.Customization.PopMenu menu, Autodesk.AutoCAD.Customization.MacroGroup macGroup, string MacroID, string MacroCommand, string MacroText, string MacroHelp, string MacroImage)
        {
            if (macGroup == null || macGroup.MenuMacros == null) return;

            // an already existing macro for this command is left as it is
            foreach (Autodesk.AutoCAD.Customization.MenuMacro aMacro in macGroup.MenuMacros)
            {
                // Matching is on the command string, so an existing macro blocks both the ribbon
                // button and the menu item for that command.
                if (aMacro.macro.Command == MacroCommand) return;
            }

            string imagePath = "";
            // An empty imagePath means no image; it is passed for both image slots below.
            if (MacroImage.Length > 0)
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetAssembly(typeof(MNUCreator));
                if (assembly != null)
                {
                    imagePath = Path.Combine(Path.GetDirectoryName(assembly.Location), MacroImage);
                    if (!File.Exists(imagePath)) imagePath = "";
                }
            }

            Autodesk.AutoCAD.Customization.MenuMacro newMacro = macGroup.CreateMenuMacro(MacroText, MacroCommand, MacroText, MacroHelp,
                Autodesk.AutoCAD.Customization.MacroType.Any, imagePath, imagePath, MacroID);
            // The element ID is set to MacroID, and the button and menu item below refer to the
            // macro by it.
            newMacro.ElementID = MacroID;

            if (panelSrc != null)
            {
                // Each call adds a new row to the given row panel, holding one LargeWithText
                // button.
                Autodesk.AutoCAD.Customization.RibbonRow rrow = new Autodesk.AutoCAD.Customization.RibbonRow();
                panelSrc.Items.Add(rrow);

                Autodesk.AutoCAD.Customization.RibbonCommandButton rbcCommandButton1 = new Autodesk.AutoCAD.Customization.RibbonCommandButton(rrow);
                rbcCommandButton1.Text = MacroText;
                rbcCommandButton1.MacroID = newMacro.ElementID;
                rbcCommandButton1.ButtonStyle = Autodesk.AutoCAD.Customization.RibbonButtonStyle.LargeWithText;
                rbcCommandButton1.KeyTip = MacroHelp;
                rbcCommandButton1.TooltipTitle = MacroHelp;

                rrow.Items.Add(rbcCommandButton1);
            }

            bool found = true;
            // Skips adding a second menu item when one already refers to this MacroID.
            foreach (Autodesk.AutoCAD.Customization.PopMenuItem popMenuItem in menu.PopMenuItems)
            {
                if (popMenuItem.MacroID == MacroID)
                {
                    found = false;
                    break;
                }
            }

            if (found)
            {
                // The item is created with the menu as its parent and is not added anywhere else
                // here; its MacroID links it to the new macro.
                Autodesk.AutoCAD.Customization.PopMenuItem pmi = new Autodesk.AutoCAD.Customization.PopMenuItem(menu, -1);
                pmi.MacroID = newMacro.ElementID;
                pmi.Name = MacroText;
            }
        }

        /// <summary>
        /// Saves the main section and re-saves every partial file that exists. It then queues
        /// command-line input that unloads and reloads the main menu group, shows the ribbon and
        /// menu bar, and turns file dialogs back on.
        /// </summary>
        public void saveCui(Autodesk.AutoCAD.Customization.CustomizationSection mainCS)
        {
            if (mainCS == null) return;

            mainCS.Save();

            // Sized to all listed names, but i advances only for files that exist. Example: three
            // names with one missing fill slots 0 and 1 and leave slot 2 null.
            Autodesk.AutoCAD.Customization.CustomizationSection[] csPart = new Autodesk.AutoCAD.Customization.CustomizationSection[mainCS.PartialCuiFiles.Count];
            int i = 0;
            foreach (string CUIName in mainCS.PartialCuiFiles)
            {
                if (File.Exists(CUIName))
                {
                    csPart[i] = new Autodesk.AutoCAD.Customization.CustomizationSection(CUIName);

                    if (csPart[i] != null)
                    {
                        // A failed save of one partial file is ignored, so the reload below still
                        // happens.
                        try { csPart[i].Save(); }
                        catch { }
                    }
                    i++;
                }
            }

            string menugroupname = mainCS.MenuGroup.Name;
            // Quoted so a path with spaces reaches _cuiload as one argument.
            string strFile = "\"" + mainCS.CUIFileName + "\"";

            // With FILEDIA at 0, _cuiload reads the file name from the command line instead of
            // opening a dialog; the last queued string sets it back to 1.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FILEDIA", 0);

            // SendStringToExecute only queues input. These commands run after this method returns,
            // in the order they were sent; the trailing newline or space acts as Enter.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_cuiunload " + menugroupname + "\n", false, false, true);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_cuiload " + strFile + "\n", false, false, true);

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("RIBBON ", false, false, true);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("MENUBAR 1\n", false, false, true);
                                
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("filedia 1 ", false, false, true);
        }

        /// <summary>
        /// A node of the exported menu tree. A node reached through AllMenuHash is one shared
        /// object, so the same submenu can hang under several parents.
        /// </summary>
        class CommandMenu { 
            public string MenuName = "";
            public List<CommandMenu> SubMenus;
            public List<CommandItem> Commands;
            public CommandMenu(string name) { MenuName = name; SubMenus = new List<CommandMenu>(); Commands = new List<CommandItem>(); }
        }

        /// <summary>
        /// One exported command line: the cleaned command, the display name and the help text.
        /// </summary>
        class CommandItem{
            public string CMD = "";
            public string Name = "";
            public string Help = "";
            public CommandItem() { }
        }

        /// <summary>
        /// Parses the main customization file and then each existing partial file into one shared
        /// tree. It writes the header, the [Modes] block and the [MenuBar] block to path,
        /// overwriting any existing file. Errors are shown in a message box; the writer is closed
        /// in every case.
        /// </summary>
        private void CreateMNUFile(string path){
            System.IO.StreamWriter sw = null;
            try {
                // Tracks the longest menu or command name found in all parsed files; it sets the
                // column where "=" appears.
                int maxWidth = 0;

                string sMainCuiName = string.Format("{0}.cuix", Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUNAME"));
                // Unlike CreateRibbonsAndMenus, there is no existence check before the main file
                // is opened.
                Autodesk.AutoCAD.Customization.CustomizationSection cs = new Autodesk.AutoCAD.Customization.CustomizationSection(sMainCuiName);

                List<CommandMenu> MainMenus = new List<CommandMenu>();
                // Keyed by pop menu element ID and shared across every parsed file, so a submenu
                // referenced in one file and defined in another resolves to the same node.
                Dictionary<string, CommandMenu> AllMenuHash = new Dictionary<string, CommandMenu>();

                ParseMenusSub(ref maxWidth, cs, MainMenus, AllMenuHash);

                foreach (string CUIName in cs.PartialCuiFiles)
                    {
                        if (File.Exists(CUIName))
                        {
                            Autodesk.AutoCAD.Customization.CustomizationSection cs2 = new Autodesk.AutoCAD.Customization.CustomizationSection(CUIName);
                            if (cs2 != null)
                                ParseMenusSub(ref maxWidth, cs2, MainMenus, AllMenuHash);
                    }
                }

                // Example: a longest name of 12 gives 17, so each name is padded to 17 characters
                // before "= ". The extra room also covers the depth digit that WriteMNURekursion
                // puts before each name.
                maxWidth += 5;

                // false overwrites the file; text is written in the system's default encoding.
                sw = new System.IO.StreamWriter(path, false, System.Text.Encoding.Default);
                sw.WriteLine("# AutoCAD commands file");
                sw.WriteLine("");
                sw.WriteLine("[Modes]");
                sw.WriteLine("None".PadRight(maxWidth) + "= 1");
                sw.WriteLine("2D Mode".PadRight(maxWidth) + "= 2");
                sw.WriteLine("3D Mode".PadRight(maxWidth) + "= 3");
                sw.WriteLine("");
                sw.WriteLine("[MenuBar]");

                // Only top-level menus start the recursion; submenus are written through their
                // parents.
                foreach (CommandMenu menu in MainMenus)
                {
                    WriteMNURekursion(ref sw, menu, maxWidth, 0);
                }

            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Exception in MNUCreator:\n" + ex.ToString(), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally {
                if (sw != null) sw.Close();
                // Runs after the close, on error too, and holds the calling thread for half a
                // second.
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// For each pop menu, it fetches or creates the node under its element ID and sets the
        /// cleaned name. It adds top-level menus to MainMenus, appends a CommandItem for each item
        /// with a macro, and links a submenu node for each menu reference. longest grows to the
        /// widest name seen.
        /// </summary>
        private void ParseMenusSub(ref int longest, Autodesk.AutoCAD.Customization.CustomizationSection cs, List<CommandMenu> MainMenus, Dictionary<string, CommandMenu> AllMenuHash)
        {

            foreach (Autodesk.AutoCAD.Customization.PopMenu pm in cs.MenuGroup.PopMenus)
            {

                // A node may already exist as an "Unknown" placeholder created from a submenu
                // reference; the next lines give it its real name.
                if (!AllMenuHash.ContainsKey(pm.ElementID))
                {
                    AllMenuHash.Add( pm.ElementID,  new CommandMenu(pm.Name));
                }
                CommandMenu menu = AllMenuHash[pm.ElementID];
                // Example: "&File" becomes "File". RemoveCondition also drops any $( ... )
                // expression from the name.
                menu.MenuName = RemoveCondition(pm.Name.Replace("&", ""));
                if (menu.MenuName.Length > longest) longest = menu.MenuName.Length;

                // Contains compares by reference, so a node listed through the main file and a
                // partial file appears once.
                if (pm.TopLevelMenu && !MainMenus.Contains(menu))
                {
                    MainMenus.Add(menu);
                }

                foreach (Autodesk.AutoCAD.Customization.PopMenuItemBase popItemB in pm.PopMenuItems)
                {
                    if (popItemB is Autodesk.AutoCAD.Customization.PopMenuItem)
                    {
                        Autodesk.AutoCAD.Customization.PopMenuItem popItem = popItemB as Autodesk.AutoCAD.Customization.PopMenuItem;

                        if (popItem != null && !popItem.IsSeparator && popItem.MenuMacroReference != null)
                        {
                            Autodesk.AutoCAD.Customization.MenuMacro menuMacro = popItem.MenuMacroReference;
                            if (menuMacro.macro != null)
                            {
                                Autodesk.AutoCAD.Customization.Macro menuCmd = menuMacro.macro;
                                CommandItem ci = new CommandItem();

                                // Keeps "M=" expressions and removes ^C, ^P, ^R and ^Z in either
                                // case before trimming. Example: "^C^C_line " becomes "_line".
                                ci.CMD = menuCmd.Command.Replace("$M=", "M=").Replace("^C", "").Replace("^c", "").Replace("^P", "").Replace("^p", "").Replace("^R", "").Replace("^r", "").Replace("^Z", "").Replace("^z", "").Trim();
                                ci.Help = menuCmd.HelpString;
                                // The shorter label wins when a display name exists. Example:
                                // display "Line" (4) against macro name "Line Tool" (9) gives
                                // "Line". On equal lengths, the macro name is used.
                                if (popItem.DisplayName.Length > 0 && popItem.DisplayName.Length < menuCmd.Name.Length)
                                {
                                    ci.Name = popItem.DisplayName.Replace("&", "");
                                }
                                else
                                {
                                    ci.Name = menuCmd.Name.Replace("&", "");
                                }

                                // An empty or null help string falls back to the name, so every
                                // written command line has text after "|".
                                if (ci.Help == null || ci.Help.Length == 0) ci.Help = ci.Name;

                                if (ci.Name.Length > longest) longest = ci.Name.Length;

                                menu.Commands.Add(ci);
                            }
                        }
                    }
                    else if (popItemB is Autodesk.AutoCAD.Customization.PopMenuRef)
                    {
                        Autodesk.AutoCAD.Customization.PopMenuRef popRef = popItemB as Autodesk.AutoCAD.Customization.PopMenuRef;
                        // A reference to a menu that is never parsed stays an "Unknown" node with
                        // no items and is still written.
                        if (popRef != null && popRef.MenuReference != null && popRef.MenuReference.Length > 0)
                        {
                            if (!AllMenuHash.ContainsKey(popRef.MenuReference))
                            {
                                AllMenuHash.Add( popRef.MenuReference, new CommandMenu("Unknown"));
                            }
                            // Adds the shared node once for each reference, so a menu referenced
                            // twice is listed twice.
                            menu.SubMenus.Add(AllMenuHash[popRef.MenuReference]);
                        }

                    }


                }
            }

        }

        /// <summary>
        /// Writes one line per menu and per command, with the nesting depth (ebene) as a leading
        /// number. Example at depth 0, width 17: "0File" padded to 17, then "= {}". A command line
        /// reads "1Line" padded, then "= {}_line|help". Submenus come before the menu's own
        /// commands.
        /// </summary>
        private void WriteMNURekursion(ref System.IO.StreamWriter sw,  CommandMenu menu, int longest, int ebene)
        {
            // PadRight never cuts text, so a name longer than the width just pushes "=" further
            // right.
            sw.WriteLine( (ebene.ToString() + menu.MenuName).PadRight(longest) + "= {}");

            foreach (CommandMenu submenu in menu.SubMenus)
            {
                WriteMNURekursion(ref sw, submenu, longest, ebene+1);
            }

            foreach (CommandItem cmd in menu.Commands)
            {
                // Commands whose command string is empty are left out, while a menu line is always
                // written.
                if (cmd.CMD != null && cmd.CMD.Length > 0)
                {
                    sw.WriteLine(((ebene + 1).ToString() + cmd.Name).PadRight(longest) + "= {}" + cmd.CMD + "|" + cmd.Help );
                }
            }
        }


        /// <summary>
        /// Removes each "$(" and everything up to its matching ")", counting nested parentheses.
        /// Example: "$(if,a,(b))Save" gives "Save". "$(" sets open to 1, the inner "(" raises it to
        /// 2, and the two ")" bring it back to 0, after which "Save" is copied.
        /// </summary>
        string RemoveCondition(string s)
        {
            string str = "";
            int open = 0;

            for (int i = 0; i < s.Length; i++)
            {
                if (open == 0 && (i + 1) < s.Length && s[i] == '$' && s[i + 1] == '(')
                {
                    open++;
                    // Also skips the "(" so it is not counted a second time.
                    i++;
                }
                else
                {
                    if (open > 0 && s[i] == '(') open++;
                    // A ")" that closes a level is never copied. A ")" seen at depth 0 fails this
                    // test and is copied as plain text, and text after an unclosed "$(" is
                    // dropped.
                    if (open > 0 && s[i] == ')') open--;
                    else if (open == 0) str += s[i];
                }
            }
            return str;
        }

    }
}
