using System.Linq;
using System.Xml.Linq;
using Xunit;

public class SetupWindowsTests
{
    static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation", X = "http://schemas.microsoft.com/winfx/2006/xaml";

    static XElement Load(string resource)
    {
        using (var stream = typeof(JalteTec.Setup.SetupWizard).Assembly.GetManifestResourceStream(resource))
        {
            Assert.NotNull(stream);
            var root = XDocument.Load(stream).Root;
            Assert.Equal(Wpf + "Window", root.Name);
            Assert.Null(root.Attribute(X + "Class"));
            return root;
        }
    }

    static XElement Named(XElement root, string name)
    {
        return root.Descendants().Single(e => (string)e.Attribute(X + "Name") == name || (string)e.Attribute("Name") == name);
    }

    /// <summary>Each name the code looks up, as "Name:Type" with the type the code casts it to (Shape as Ellipse).</summary>
    static void HasAll(XElement root, string names)
    {
        foreach (var pair in names.Split(' ').Select(n => n.Split(':')))
            Assert.True(Named(root, pair[0]).Name == Wpf + pair[1], pair[0] + " is not a " + pair[1]);
    }

    [Fact]
    public void TheSetupWindowHoldsEveryNamedElement()
    {
        var root = Load("SetupSupport.SetupWindow.xaml");
        HasAll(root, "Root:Grid TopBar:Grid TxtTopVer:TextBlock TxtChip:TextBlock ChipDot:Ellipse ChipBox:Border BtnMin:Button BtnClose:Button BtnMotion:Button " +
            "Art1:Rectangle Art2:Rectangle NoArt:Grid TxtLead:TextBlock PageWelcome:Grid TxtPath:TextBlock TxtKeep:TextBlock ChkLaunch:CheckBox BtnInstall:Button BtnCancel:Button " +
            "PageProgress:Grid TxtStep:TextBlock TxtDetail:TextBlock TxtPct:TextBlock TxtTip:TextBlock Steps:StackPanel BarCells:UniformGrid " +
            "PageWait:Grid TxtWaitState:TextBlock TxtWaitTitle:TextBlock TxtWaitBody:TextBlock BtnWaitRetry:Button BtnWaitLater:Button BtnWaitReport:Button " +
            "PageDone:Grid DoneRing:Ellipse DoneIcon:Path TxtDoneTitle:TextBlock TxtDoneText:TextBlock TxtDoneNote:TextBlock BtnFinish:Button BtnErrClose:Button");
        var outer = Named(root, "PageWelcome").Elements().First();
        Assert.Equal(Wpf + "StackPanel", outer.Name);
        Assert.Equal(Wpf + "StackPanel", outer.Elements().First().Name);
        Assert.Null(Named(root, "PageWelcome").Attribute("Visibility"));
        foreach (var page in new[] { "PageProgress", "PageWait", "PageDone" }) Assert.Equal("Collapsed", (string)Named(root, page).Attribute("Visibility"));
        var styles = root.Element(Wpf + "Window.Resources").Elements(Wpf + "Style");
        foreach (var key in new[] { "Primary", "Ghost" }) Assert.Equal("Button", (string)styles.Single(s => (string)s.Attribute(X + "Key") == key).Attribute("TargetType"));
    }

    [Fact]
    public void TheErrorWindowHoldsEveryNamedElement()
    {
        var root = Load("SetupSupport.ErrorWindow.xaml");
        Assert.NotNull(root.Attribute("MinWidth")); Assert.NotNull(root.Attribute("MinHeight"));
        HasAll(root, "TitleBar:Border TitleClose:Button Minimize:Button ErrorTitle:TextBlock ErrorText:TextBlock Version:TextBlock ReportDot:Ellipse " +
            "ReportTitle:TextBlock ReportText:TextBlock Details:Expander Report:TextBox Notice:TextBlock Export:Button Close:Button");
        Assert.Contains(Named(root, "Report"), Named(root, "Details").Descendants());
    }
}
