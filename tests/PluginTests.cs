using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Customization;
using Xunit;

// Starts the plug-in in the AutoCAD stand-in, with USERPROFILE set to a temporary folder.
public class PluginTests : IDisposable
{
    private readonly string mHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string mMainCui;
    private readonly string mPartialCui;
    private readonly string mMnu;

    public PluginTests()
    {
        Directory.CreateDirectory(Path.Combine(mHome, "CaldeVioler", "Applications"));
        mMainCui = Path.Combine(mHome, "acad.cuix");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.cuix"), mMainCui);
        // The plug-in's own way of naming its folder.
        string folder = Path.Combine(mHome, "CaldeVioler\\Applications");
        mPartialCui = Path.Combine(folder, "CaldeVio.cuix");
        mMnu = Path.Combine(folder, "autocad.mnu");
        // This is set before any run, because the plug-in locates its folder from USERPROFILE
        // during Initialize.
        Environment.SetEnvironmentVariable("USERPROFILE", mHome);
    }

    public void Dispose()
    {
        Directory.Delete(mHome, true);
    }

    // Runs acad.exe with the plug-in and the given main file, and returns what it echoed.
    private static string StartAutoCAD(string mainCui)
    {
        // The plug-in assembly's path becomes the host's first argument, and the host loads it by
        // that path.
        string plugin = typeof(MNUFileCreator.MNUCreator).Assembly.Location;
        // The host keeps its message loop running for three seconds, so each run lasts at least
        // that long.
        return EntryPoint.Run(typeof(CustomizationSection).Assembly, plugin, mainCui);
    }

    private static string Pad(string name)
    {
        // Each label, including its leading depth digit, is padded to 39 characters before the "=
        // " that follows it.
        return name.PadRight(39);
    }

    [Fact]
    public void BuildsThePartialFileRegistersItAndWritesTheCommandsFile()
    {
        string echoed = StartAutoCAD(mMainCui);

        Assert.Equal(new[] { "_cuiunload ACAD", "_cuiload \"" + mMainCui + "\"", "RIBBON ", "MENUBAR 1", "filedia 1 " },
            echoed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring("Command: ".Length)));

        CustomizationSection partial = new CustomizationSection(mPartialCui);
        string[] macroIds = { "SC_Toggle_Scroll_Mode", "SC_Toggle_Rotation_Center", "SC_Toggle_Rotation_Axis", "SC_Toggle_Object_Move_Mode" };
        RibbonTabSource tab = partial.MenuGroup.RibbonRoot.RibbonTabSources.Single();
        Assert.Equal("CaldeVio_TabID", tab.Id);
        Assert.Equal("CaldeVio_PanelID", ((RibbonPanelSourceReference)tab.Items.Single()).PanelId);
        RibbonPanelSource panel = partial.MenuGroup.RibbonRoot.RibbonPanelSources.Single();
        Assert.Equal("CaldeVio_PanelID", panel.ElementID);
        string[][] rowPanels = ((RibbonRow)panel.Items.Single()).Items.Cast<RibbonRowPanel>()
            .Select(rowPanel => rowPanel.Items.Cast<RibbonRow>().Select(row => ((RibbonCommandButton)row.Items.Single()).MacroID).ToArray()).ToArray();
        // The panel has one row holding two row panels, each a column of two single-button rows:
        // scroll mode above object move, then rotation center above rotation axis.
        Assert.Equal(new[] { new[] { macroIds[0], macroIds[3] }, new[] { macroIds[1], macroIds[2] } }, rowPanels);
        MenuMacro[] macros = partial.MenuGroup.MacroGroups.Single().MenuMacros.ToArray();
        Assert.Equal(macroIds, macros.Select(macro => macro.ElementID));
        // The button images are real files on disk, not just names.
        Assert.All(macros, macro => Assert.True(File.Exists(macro.macro.SmallImage)));
        PopMenu menu = partial.MenuGroup.PopMenus.Single();
        Assert.Equal("CaldeVio_MenuID", menu.ElementID);
        Assert.Equal(macroIds, menu.PopMenuItems.Cast<PopMenuItem>().Select(item => item.MacroID));

        CustomizationSection main = new CustomizationSection(mMainCui);
        Assert.Equal(new[] { mPartialCui }, main.PartialCuiFiles);
        Assert.All(main.Workspaces, workspace =>
        {
            Assert.Equal("CaldeVio_TabID", workspace.WorkspaceRibbonRoot.WorkspaceTabs.Last().TabId);
            // The CaldeVio menu is inserted third from the end of each workspace's menus, while
            // its tab is appended last.
            Assert.Equal("CaldeVio_MenuID", workspace.WorkspacePopMenus[workspace.WorkspacePopMenus.Count - 3].PopMenuID);
        });

        // The main file's menus are listed first and the CaldeVio menu follows them. An entry that
        // opens a submenu has nothing after {}, and a command entry gives its command and help
        // text separated by |.
        Assert.Equal(string.Join(Environment.NewLine,
            "# AutoCAD commands file",
            "",
            "[Modes]",
            Pad("None") + "= 1",
            Pad("2D Mode") + "= 2",
            Pad("3D Mode") + "= 3",
            "",
            "[MenuBar]",
            Pad("0File") + "= {}",
            Pad("1New") + "= {}_new|Creates a new drawing",
            Pad("1Open...") + "= {}_open|Opens an existing drawing file",
            Pad("0Draw") + "= {}",
            Pad("1Circle") + "= {}",
            Pad("2Center, Radius") + "= {}_circle|Creates a circle by center and radius",
            Pad("1Line") + "= {}_line|Creates straight line segments",
            Pad("0Window") + "= {}",
            Pad("1Close") + "= {}_close|Closes the current drawing",
            Pad("0Help") + "= {}",
            Pad("1Help") + "= {}'_help|Help",
            Pad("0CaldeVio") + "= {}",
            Pad("1Scroll Trees and Lists") + "= {}SC_Toggle_Scroll_Mode|Enables scrolling in trees and lists with the SpaceMouse",
            Pad("1Use Selection as Rotation Center") + "= {}SC_Toggle_Rotation_Center|Rotate around the selected object",
            Pad("1Use Selected Line as Rotation Axis") + "= {}SC_Toggle_Rotation_Axis|Rotate around the selected line",
            Pad("1Move Selected Object") + "= {}SC_Toggle_Object_Move_Mode|Activate object movement",
            ""), File.ReadAllText(mMnu));
    }

    [Fact]
    public void AFileThatExistsIsNotRebuilt()
    {
        File.WriteAllText(mPartialCui, "kept");
        byte[] mainBefore = File.ReadAllBytes(mMainCui);

        // Nothing is echoed when the partial file already exists.
        Assert.Equal("", StartAutoCAD(mMainCui));

        Assert.Equal("kept", File.ReadAllText(mPartialCui));
        Assert.Equal(mainBefore, File.ReadAllBytes(mMainCui));
        // The commands file is still written, but without the CaldeVio menu.
        Assert.DoesNotContain("CaldeVio", File.ReadAllText(mMnu));
    }

    [Fact]
    public void WithNoMainFileNoPartialFileIsMade()
    {
        File.WriteAllText(mMnu, "kept");

        // A main file that is missing yields no commands and no partial file, and the existing
        // commands file is kept unchanged.
        Assert.Equal("", StartAutoCAD(Path.Combine(mHome, "missing.cuix")));

        Assert.False(File.Exists(mPartialCui));
        Assert.Equal("kept", File.ReadAllText(mMnu));
    }
}
