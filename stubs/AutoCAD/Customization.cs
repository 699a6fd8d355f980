// Stand-in for AutoCAD: the customization classes that the plug-in uses. A customization file is
// this stand-in's own plain XML, written and read with XmlSerializer, not AutoCAD's file format.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(CustomizationSection));

        public MenuGroup MenuGroup = new MenuGroup();
        [XmlArrayItem("File")]
        public List<string> PartialCuiFiles = new List<string>();
        public List<Workspace> Workspaces = new List<Workspace>();
        [XmlIgnore]
        public string CUIFileName;

        public CustomizationSection()
        {
        }

        public CustomizationSection(string fileName)
        {
            CustomizationSection read;
            using (FileStream stream = File.OpenRead(fileName))
                read = (CustomizationSection)serializer.Deserialize(stream);
            MenuGroup = read.MenuGroup;
            PartialCuiFiles = read.PartialCuiFiles;
            Workspaces = read.Workspaces;
            CUIFileName = fileName;
            foreach (PopMenu menu in MenuGroup.PopMenus)
            {
                menu.Group = MenuGroup;
                foreach (PopMenuItemBase item in menu.PopMenuItems)
                    item.Menu = menu;
            }
        }

        [XmlIgnore]
        public string MenuGroupName
        {
            get { return MenuGroup.Name; }
            set { MenuGroup.Name = value; }
        }

        /// <summary>
        /// Save and SaveAs return nothing in this stub, unlike AutoCAD, where they return a bool
        /// that tells whether the file was written. Here a failed write throws from the
        /// StreamWriter.
        /// </summary>
        public void Save()
        {
            SaveAs(CUIFileName);
        }

        public void SaveAs(string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
                serializer.Serialize(writer, this);
            CUIFileName = fileName;
        }
    }

    public class MenuGroup
    {
        [XmlAttribute]
        public string Name = "";
        public RibbonRoot RibbonRoot = new RibbonRoot();
        public List<MacroGroup> MacroGroups = new List<MacroGroup>();
        public List<PopMenu> PopMenus = new List<PopMenu>();
    }

    public enum MacroType { Any }

    public class MacroGroup
    {
        [XmlAttribute]
        public string Name;
        public List<MenuMacro> MenuMacros = new List<MenuMacro>();

        private MacroGroup()
        {
        }

        public MacroGroup(string name, MenuGroup group)
        {
            Name = name;
            group.MacroGroups.Add(this);
        }

        public MenuMacro CreateMenuMacro(string name, string command, string tag, string helpString, MacroType type, string smallImage, string largeImage, string elementId)
        {
            MenuMacro menuMacro = new MenuMacro();
            menuMacro.ElementID = elementId;
            menuMacro.macro = new Macro();
            menuMacro.macro.Name = name;
            menuMacro.macro.Command = command;
            menuMacro.macro.HelpString = helpString;
            menuMacro.macro.SmallImage = smallImage;
            menuMacro.macro.LargeImage = largeImage;
            MenuMacros.Add(menuMacro);
            return menuMacro;
        }
    }

    public class MenuMacro
    {
        [XmlAttribute]
        public string ElementID;
        public Macro macro;
    }

    public class Macro
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Command;
        [XmlAttribute]
        public string HelpString;
        [XmlAttribute]
        public string SmallImage;
        [XmlAttribute]
        public string LargeImage;
    }

    public class PopMenu
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string ElementID;
        public StringCollection Aliases = new StringCollection();
        [XmlArrayItem(typeof(PopMenuItem)), XmlArrayItem(typeof(PopMenuRef))]
        public List<PopMenuItemBase> PopMenuItems = new List<PopMenuItemBase>();
        internal MenuGroup Group;

        private PopMenu()
        {
        }

        public PopMenu(string name, StringCollection aliases, string elementId, MenuGroup group)
        {
            Name = name;
            Aliases = aliases;
            ElementID = elementId;
            Group = group;
            group.PopMenus.Add(this);
        }

        // A menu that another menu of its group refers to is a submenu.
        public bool TopLevelMenu
        {
            get { return !Group.PopMenus.Any(menu => menu.PopMenuItems.OfType<PopMenuRef>().Any(item => item.MenuReference == ElementID)); }
        }
    }

    public abstract class PopMenuItemBase
    {
        internal PopMenu Menu;
    }

    public class PopMenuItem : PopMenuItemBase
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string MacroID;
        [XmlAttribute]
        public bool IsSeparator;

        private PopMenuItem()
        {
        }

        // An index of -1 appends the item.
        public PopMenuItem(PopMenu menu, int index)
        {
            Menu = menu;
            if (index < 0)
                menu.PopMenuItems.Add(this);
            else
                menu.PopMenuItems.Insert(index, this);
        }

        public string DisplayName
        {
            get { return Name ?? ""; }
        }

        public MenuMacro MenuMacroReference
        {
            get { return Menu.Group.MacroGroups.SelectMany(group => group.MenuMacros).FirstOrDefault(macro => macro.ElementID == MacroID); }
        }
    }

    public class PopMenuRef : PopMenuItemBase
    {
        [XmlAttribute]
        public string MenuReference;
    }

    public class RibbonRoot
    {
        public List<RibbonTabSource> RibbonTabSources = new List<RibbonTabSource>();
        public List<RibbonPanelSource> RibbonPanelSources = new List<RibbonPanelSource>();
    }

    public enum RibbonButtonStyle { LargeWithText }

    public abstract class RibbonItem
    {
        [XmlAttribute]
        public string ElementID;
    }

    public class RibbonTabSource : RibbonItem
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Text;
        public StringCollection Aliases = new StringCollection();
        [XmlArrayItem(typeof(RibbonPanelSourceReference))]
        public List<RibbonItem> Items = new List<RibbonItem>();

        private RibbonTabSource()
        {
        }

        public RibbonTabSource(RibbonRoot root)
        {
        }
    }

    public class RibbonPanelSource : RibbonItem
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Text;
        [XmlArrayItem(typeof(RibbonRow))]
        public List<RibbonItem> Items = new List<RibbonItem>();

        private RibbonPanelSource()
        {
        }

        public RibbonPanelSource(RibbonRoot root)
        {
        }
    }

    public class RibbonPanelSourceReference : RibbonItem
    {
        [XmlAttribute]
        public string PanelId;

        private RibbonPanelSourceReference()
        {
        }

        public RibbonPanelSourceReference(RibbonTabSource tab)
        {
        }
    }

    public class RibbonRow : RibbonItem
    {
        [XmlArrayItem(typeof(RibbonRowPanel)), XmlArrayItem(typeof(RibbonCommandButton))]
        public List<RibbonItem> Items = new List<RibbonItem>();
    }

    public class RibbonRowPanel : RibbonItem
    {
        [XmlArrayItem(typeof(RibbonRow))]
        public List<RibbonItem> Items = new List<RibbonItem>();

        private RibbonRowPanel()
        {
        }

        public RibbonRowPanel(RibbonPanelSource panel)
        {
        }
    }

    public class RibbonCommandButton : RibbonItem
    {
        [XmlAttribute]
        public string Text;
        [XmlAttribute]
        public string MacroID;
        [XmlAttribute]
        public RibbonButtonStyle ButtonStyle;
        [XmlAttribute]
        public string KeyTip;
        [XmlAttribute]
        public string TooltipTitle;

        private RibbonCommandButton()
        {
        }

        public RibbonCommandButton(RibbonRow row)
        {
        }
    }

    public class Workspace
    {
        public WorkspaceRibbonRoot WorkspaceRibbonRoot = new WorkspaceRibbonRoot();
        public List<WorkspacePopMenu> WorkspacePopMenus = new List<WorkspacePopMenu>();
    }

    public class WorkspaceRibbonRoot
    {
        public List<WSRibbonTabSourceReference> WorkspaceTabs = new List<WSRibbonTabSourceReference>();
    }

    public class WSRibbonTabSourceReference
    {
        [XmlAttribute]
        public string TabId;
        internal WorkspaceRibbonRoot Parent;

        public static WSRibbonTabSourceReference Create(RibbonTabSource tab)
        {
            WSRibbonTabSourceReference reference = new WSRibbonTabSourceReference();
            reference.TabId = tab.ElementID;
            return reference;
        }

        public void SetParent(WorkspaceRibbonRoot parent)
        {
            Parent = parent;
        }

        public RibbonTabSource FindTabSource(Collection<CustomizationSection> sections)
        {
            return sections.SelectMany(section => section.MenuGroup.RibbonRoot.RibbonTabSources).FirstOrDefault(tab => tab.ElementID == TabId);
        }
    }

    public class WorkspacePopMenu
    {
        [XmlAttribute]
        public string PopMenuID;
        [XmlAttribute]
        public int Display;

        private WorkspacePopMenu()
        {
        }

        public WorkspacePopMenu(Workspace workspace, PopMenu menu)
        {
            PopMenuID = menu.ElementID;
            workspace.WorkspacePopMenus.Add(this);
        }
    }
}
