/*
 * Checks that CommonLayoutManager stores item and property pairs and gives each value back with
 * its own CLR type after a round trip through a PFS file, through a section of an open PFS tree,
 * and through XML. It also checks the typed keyword, CLOB and filename helpers of
 * PfsHelpFunctionCommon. The low-level tests build a tree with pfsCreate, a target, sections and
 * keywords, then write it, close it, reload it with pfsLoadFile and read values back by 1-based
 * keyword and parameter numbers. Each test instance uses its own temp file, which Dispose deletes.
 */
namespace DHI.LayoutIO.Tests
{
  #region namespace using

  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.IO;
  using System.Linq;
  using System.Xml;
  using DHI.LayoutIO.PfsHelp;
  using Xunit;
  using static DHI.LayoutIO.PfsHelp.PfsHelpFunctionCommon;

  #endregion

  public class LayoutTests : IDisposable
  {
    #region Fields

    /// <summary>
    /// GetTempFileName creates an empty file. xUnit builds a new instance for each test, so no two
    /// tests share this file.
    /// </summary>
    private readonly string _filePath = Path.GetTempFileName();

    #endregion

    #region Helpers

    public enum Shape
    {
      Line,
      Bar
    }

    /// <summary>
    /// A caller object that saves and loads itself through its own Pfs methods.
    /// </summary>
    public class Marker
    {
      public int Count;

      /// <summary>
      /// The arguments are keyword number 1, parameter number 1 and a default of 0, which is
      /// returned when the keyword is missing.
      /// </summary>
      public void ReadFromPfs(IntPtr handle)
      {
        Count = PfsReadParam(handle, "Count", 1, 1, 0);
      }

      /// <summary>
      /// DictionaryPfsNode is given this method name and ReadFromPfs as strings, so renaming either
      /// method breaks the tests that use Marker.
      /// </summary>
      public void WriteToPfs(IntPtr handle)
      {
        PfsWriteKeyword(handle, "Count", Count);
      }
    }

    public void Dispose()
    {
      File.Delete(_filePath);
    }

    /// <summary>
    /// The values cover string, bool, int, double, DateTime, a named color, an ARGB color, Font, an
    /// object array and nested dictionaries. Scale is 3.0, which has no fraction, so it checks that
    /// a double does not come back as an int. Each call builds a new but equal layout, which can be
    /// compared against a loaded copy.
    /// </summary>
    private static CommonLayoutManager _MixedLayout()
    {
      var layout = new CommonLayoutManager();
      layout.AddItemPropertyValuePair("Chart", "Title", "Main chart");
      layout.AddItemPropertyValuePair("Chart", "Visible", true);
      layout.AddItemPropertyValuePair("Chart", "Width", 12);
      layout.AddItemPropertyValuePair("Chart", "Scale", 3.0);
      layout.AddItemPropertyValuePair("Chart", "Created", new DateTime(2026, 12, 10, 9, 30, 15));
      layout.AddItemPropertyValuePair("Chart", "Back", Color.Red);
      layout.AddItemPropertyValuePair("Chart", "Fore", Color.FromArgb(200, 1, 2, 3));
      layout.AddItemPropertyValuePair("Chart", "Font", new Font("Arial", 9.5f, FontStyle.Bold));
      layout.AddItemPropertyValuePair("Axis", "Range", new object[] { 1, 2.5, "m", false });
      layout.AddItemPropertyValuePair("Axis", "Grid", new Dictionary<string, object> { { "Step", 5 }, { "Line", new Dictionary<string, object> { { "Dash", true } } } });
      return layout;
    }

    /// <summary>
    /// Assert.IsType demands the exact runtime type, so an int that comes back as a double fails. A
    /// key missing from actual throws and fails the test, and an extra key fails the count check.
    /// </summary>
    private static void _AssertSameProperties(Dictionary<string, object> expected, Dictionary<string, object> actual)
    {
      Assert.Equal(expected.Count, actual.Count);
      foreach (var kp in expected)
      {
        Assert.IsType(kp.Value.GetType(), actual[kp.Key]);
        if (kp.Value is Dictionary<string, object>)
        {
          _AssertSameProperties(kp.Value as Dictionary<string, object>, actual[kp.Key] as Dictionary<string, object>);
        }
        else
        {
          Assert.Equal(kp.Value, actual[kp.Key]);
        }
      }
    }

    /// <summary>
    /// Only the expected items are walked, so the count check is what catches an extra item in
    /// actual.
    /// </summary>
    private static void _AssertSameLayout(CommonLayoutManager expected, CommonLayoutManager actual)
    {
      Assert.Equal(expected.ItemsLayout.Count, actual.ItemsLayout.Count);
      foreach (var item in expected.ItemsLayout)
      {
        _AssertSameProperties(item.Value, actual.ItemLayoutProperties(item.Key));
      }
    }

    #endregion

    #region Tests

    [Fact]
    public void AddItemPropertyValuePair_AddsAndReplacesProperties()
    {
      var layout = new CommonLayoutManager();
      layout.AddItemPropertyValuePair("Chart", "Width", 1);
      // A second add with the same item and property replaces the value rather than adding a
      // second entry.
      layout.AddItemPropertyValuePair("Chart", "Width", 2);

      Assert.Equal(2, layout["Chart", "Width"]);
      Assert.Equal(2, layout.ItemLayoutProperties("Chart")["Width"]);
      Assert.Single(layout.ItemsLayout);
      // A missing property gives null from the indexer, and an unknown item gives null from
      // ItemLayoutProperties, rather than throwing.
      Assert.Null(layout["Chart", "Height"]);
      Assert.Null(layout.ItemLayoutProperties("Legend"));
    }

    [Fact]
    public void WriteToPfsThenReadFromPfs_GivesBackEachValueWithItsType()
    {
      var layout = _MixedLayout();
      // This is a plain string, yet the file is expected to hold it between bars, which is the PFS
      // filename form.
      layout.AddItemPropertyValuePair("Files", "Input", @"C:\data\in.dfs0");
      layout.WriteToPfs(_filePath, "Layout");

      var loaded = new CommonLayoutManager();
      loaded.ReadFromPfs(_filePath, "Layout");

      _AssertSameLayout(layout, loaded);
      // Assert.Equal on Color also compares the name. This check states on its own that Color.Red
      // still comes back as a named color.
      Assert.True(((Color)loaded["Chart", "Back"]).IsNamedColor);
      Assert.Contains("|C:\\data\\in.dfs0|", File.ReadAllText(_filePath));
    }

    [Fact]
    public void WriteToPfs_SavesNullAsEmptyText()
    {
      var layout = new CommonLayoutManager();
      layout.AddItemPropertyValuePair("Chart", "Title", null);
      layout.WriteToPfs(_filePath, "Layout");

      var loaded = new CommonLayoutManager();
      loaded.ReadFromPfs(_filePath, "Layout");

      // A null value is expected to come back as an empty string, not as null.
      Assert.Equal(string.Empty, loaded["Chart", "Title"]);
    }

    [Fact]
    public void ReadFromPfs_ReadsPfsText()
    {
      // The hand-written text has a comment line, indentation, a quoted string with a comma
      // inside, a trailing // comment after the parameters, and a section nested inside an item.
      File.WriteAllLines(_filePath, new[]
      {
        "// Chart layout",
        "[Layout]",
        "   [Chart]",
        "      Title = 'Main, chart', 12, 3.5, true, |C:\\data\\in.dfs0|  // mixed",
        "      Scale = 2.0",
        "      [Axis]",
        "         Visible = false",
        "      EndSect  // Axis",
        "   EndSect  // Chart",
        "EndSect  // Layout"
      });

      var loaded = new CommonLayoutManager();
      loaded.ReadFromPfs(_filePath, "Layout");

      // A keyword with several parameters comes back as an object array in file order, while a
      // keyword with one parameter comes back as a scalar.
      Assert.Equal(new object[] { "Main, chart", 12, 3.5, true, @"C:\data\in.dfs0" }, loaded["Chart", "Title"]);
      Assert.Equal(2.0, loaded["Chart", "Scale"]);
      // A section inside an item comes back as a Dictionary property named after that section.
      Assert.Equal(false, ((Dictionary<string, object>)loaded["Chart", "Axis"])["Visible"]);
    }

    [Fact]
    public void DictionaryPfsNode_ComesBackAsNewInstanceHoldingItsState()
    {
      var marker = new Marker { Count = 7 };
      var layout = new CommonLayoutManager();
      layout.AddItemPropertyValuePair("Chart", "Marker", new DictionaryPfsNode(marker, "ReadFromPfs", "WriteToPfs"));
      layout.WriteToPfs(_filePath, "Layout");

      var loaded = new CommonLayoutManager();
      loaded.ReadFromPfs(_filePath, "Layout");

      var node = Assert.IsType<DictionaryPfsNode>(loaded["Chart", "Marker"]);
      // On load a new Marker is created and filled through its ReadFromPfs, so it is a different
      // instance that still holds Count 7.
      Assert.NotSame(marker, node.Instance);
      Assert.Equal(7, Assert.IsType<Marker>(node.Instance).Count);
    }

    [Fact]
    public void WriteToPfsIntoCallersSection_ReadFromPfsFromThatSection()
    {
      var root = pfsCreate();
      PfsAddTarget(root, "Project");
      PfsAddSection(root, "View");
      _MixedLayout().WriteToPfs(root);
      PfsEndSection(root);
      // This keyword comes after PfsEndSection, so it lands in the target beside View and not
      // inside it.
      PfsWriteKeyword(root, "Version", 2);
      pfsWrite(root, _filePath);
      pfsClose(ref root);
      // pfsClose takes the handle by ref and sets it to zero.
      Assert.Equal(IntPtr.Zero, root);

      root = pfsLoadFile(_filePath, true);
      var target = PfsTargetByNameNum(root, "Project", 1);
      var view = PfsGetSection(target, "View", 1);
      var loaded = new CommonLayoutManager();
      loaded.ReadFromPfs(view);

      _AssertSameLayout(_MixedLayout(), loaded);
      Assert.Equal(root, PfsGetRoot(view));
      // Exactly one section sits under the target, so WriteToPfs put the layout's items inside
      // View and not beside it.
      Assert.Equal(1, PfsGetNoSections(target));
      Assert.Equal(2, PfsReadParam(target, "Version", 1, 1, 0));
      // Asking for a second View gives IntPtr.Zero instead of throwing.
      Assert.Equal(IntPtr.Zero, PfsGetSection(target, "View", 2));
      pfsClose(ref root);
    }

    [Fact]
    public void WriteToXmlThenReadFromXml_GivesBackEachValueWithItsType()
    {
      var layout = _MixedLayout();
      var document = new XmlDocument();
      document.AppendChild(document.CreateElement("Layout"));
      layout.WriteToXml(document.DocumentElement);
      // Marker is added after WriteToXml, so it is not in the document. It is removed again below,
      // and the comparison covers only what was written.
      layout.AddItemPropertyValuePair("Chart", "Marker", new DictionaryPfsNode(new Marker(), "ReadFromPfs", "WriteToPfs"));

      var loaded = new CommonLayoutManager();
      // The layout has two items and loaded has Old beforehand, so the count check in
      // _AssertSameLayout only passes if ReadFromXml drops the existing items.
      loaded.AddItemPropertyValuePair("Old", "Width", 1);
      loaded.ReadFromXml(document.DocumentElement);

      layout.ItemLayoutProperties("Chart").Remove("Marker");
      _AssertSameLayout(layout, loaded);
    }

    [Fact]
    public void PfsWriteKeywordThenPfsReadParam_GivesBackEachType()
    {
      var guid = Guid.NewGuid();
      var created = new DateTime(2026, 12, 10, 9, 30, 15);
      var font = new Font("Arial", 10f, FontStyle.Italic);
      var root = pfsCreate();
      PfsAddTarget(root, "Params");
      // Each argument becomes its own parameter, numbered 1 to 11. 4000000000u is above
      // int.MaxValue (2147483647), so this checks that a uint survives.
      PfsWriteKeyword(root, "Values", true, 5, 4000000000u, Shape.Bar, 0.25f, 3.0, "text", guid, created, Color.FromArgb(10, 20, 30), font);
      // Arrays are flattened into one parameter list: {1, 2} and {false, null} give four
      // parameters, and null is read back as an empty string.
      PfsWriteKeyword(root, "Array", new[] { 1, 2 }, new object[] { false, null });
      pfsWrite(root, _filePath);
      pfsClose(ref root);

      root = pfsLoadFile(_filePath, true);
      var target = PfsGetTarget(root, "Params", 1);
      Assert.True(PfsReadParam(target, "Values", 1, 1, false));
      Assert.Equal(5, PfsReadParam(target, "Values", 1, 2, 0));
      Assert.Equal(4000000000u, PfsReadParam(target, "Values", 1, 3, 0u));
      Assert.Equal(Shape.Bar, PfsReadParam(target, "Values", 1, 4, Shape.Line));
      Assert.Equal(0.25f, PfsReadParam(target, "Values", 1, 5, 0f));
      Assert.Equal(3.0, PfsReadParam(PfsGetParam(target, "Values", 1, 6)));
      Assert.Equal("text", PfsReadParam(target, "Values", 1, 7, string.Empty));
      Assert.Equal(guid, PfsReadParam(target, "Values", 1, 8, Guid.Empty));
      Assert.Equal(created, PfsReadParam(target, "Values", 1, 9, DateTime.MinValue));
      Assert.Equal(Color.FromArgb(10, 20, 30), PfsReadParam(target, "Values", 1, 10, Color.Empty));
      Assert.Equal(font, PfsReadParam<Font>(target, "Values", 1, 11, null));
      // Values has no 12th parameter, so the default of 42 is returned.
      Assert.Equal(42, PfsReadParam(target, "Values", 1, 12, 42));
      Assert.Equal(new object[] { 1, 2, false, string.Empty }, new[] { 1, 2, 3, 4 }.Select(i => PfsReadParam(PfsGetParam(target, "Array", 1, i))));
      pfsClose(ref root);
    }

    [Fact]
    public void ClobAndFileNameParameters_ComeBackInOrder()
    {
      var root = pfsCreate();
      PfsAddTarget(root, "Params");
      // Successive PfsReadClob calls on one handle step through the CLOB values in order, so the
      // reads below must follow the order of these writes. The single-element Shape array is read
      // back as one value, and "a, b" stays one value despite its comma.
      PfsWriteClob(root, "Values", 1, 4000000000u, 2.5, "a, b", true, new[] { Shape.Bar });
      PfsWriteClob(root, false, 0.5f, null);
      PfsWriteClobFilename(root, "ClobFile", @"C:\data\b.txt");
      PfsWriteFilename(root, "Files", @"C:\data\in.dfs0");
      // Without a keyword name the value is added to the previous Files keyword, where it is read
      // back as parameter 2.
      PfsWriteFilename(root, @"\\server\share\out.dfs0");
      pfsWrite(root, _filePath);
      pfsClose(ref root);

      root = pfsLoadFile(_filePath, true);
      var target = PfsGetTarget(root, "Params", 1);
      var clob = PfsGetParam(target, "Values", 1, 1);
      Assert.Equal(1, PfsReadClob<int>(clob));
      Assert.Equal(4000000000u, PfsReadClob<uint>(clob));
      Assert.Equal(2.5, PfsReadClob<double>(clob));
      Assert.Equal("a, b", PfsReadClob<string>(clob));
      Assert.True(PfsReadClob<bool>(clob));
      Assert.Equal(Shape.Bar, PfsReadClob<Shape>(clob));
      Assert.Equal(0.5f, PfsReadClob<float>(clob));
      Assert.Equal(string.Empty, PfsReadClob<string>(clob));
      Assert.Equal(@"C:\data\b.txt", PfsReadClobFilename(PfsGetParam(target, "ClobFile", 1, 1)));
      Assert.Equal(@"\\server\share\out.dfs0", PfsReadFilename(target, "Files", 1, 2, string.Empty));
      Assert.True(IsFileName(PfsGetParam(target, "Files", 1, 1)));
      // A missing keyword gives the default, "none".
      Assert.Equal("none", PfsReadFilename(target, "Missing", 1, 1, "none"));
      pfsClose(ref root);
    }

    [Fact]
    public void CheckedErrors_Throw()
    {
      var layout = new CommonLayoutManager();
      // An empty target name, or a null one, is rejected with ArgumentException before any file is
      // touched.
      Assert.Throws<ArgumentException>(() => layout.WriteToPfs(_filePath, string.Empty));
      Assert.Throws<ArgumentException>(() => layout.ReadFromPfs(_filePath, null));
      Assert.Equal("Invalid project file.", Assert.Throws<Exception>(() => layout.ReadFromPfs(_filePath + ".missing", "Layout")).Message);
      // The line has no '=', so loading fails and gives the same message as a missing file.
      File.WriteAllText(_filePath, "[Layout]\n   no keyword here\n");
      Assert.Equal("Invalid project file.", Assert.Throws<Exception>(() => layout.ReadFromPfs(_filePath, "Layout")).Message);
      Assert.Throws<Exception>(() => layout.AddItemPropertyValuePair(string.Empty, "Width", 1));
      Assert.Throws<Exception>(() => layout.AddItemPropertyValuePair("Chart", null, 1));

      var root = pfsCreate();
      PfsAddTarget(root, "Params");
      // A decimal is not a supported parameter type, and neither is a Color inside a CLOB; both
      // writes throw PfsLoadException.
      Assert.Throws<PfsLoadException>(() => PfsWriteKeyword(root, "Value", 1m));
      Assert.Throws<PfsLoadException>(() => PfsWriteClob(root, "Value", Color.Red));
      PfsWriteKeyword(root, "Count", 1);
      // The Count keyword exists, but reading it with a decimal default still throws, so the type
      // check is made before the stored value is used.
      Assert.Throws<PfsLoadException>(() => PfsReadParam(PfsGetParam(PfsGetTarget(root, "Params", 1), "Count", 1, 1), 1m));
      pfsClose(ref root);
    }

    #endregion
  }
}
