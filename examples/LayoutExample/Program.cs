/*
 * Builds a layout by adding property values to named items, with values ranging from strings and
 * numbers to colors, fonts, arrays and nested dictionaries. It writes the layout to a PFS section,
 * reads that section into a fresh CommonLayoutManager, and prints every item.
 */
namespace LayoutExample
{
  #region namespace using

  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using DHI.LayoutIO;

  #endregion

  /// <summary>
  /// Saves a layout of two items to the PFS file named by the first argument, reads it back and prints it.
  /// </summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      var layout = new CommonLayoutManager();
      layout.AddItemPropertyValuePair("Chart", "Title", "Water level");
      layout.AddItemPropertyValuePair("Chart", "DataFile", @"C:\data\station1.dfs0");
      layout.AddItemPropertyValuePair("Chart", "LineWidth", 2);
      layout.AddItemPropertyValuePair("Chart", "Scale", 1.5);
      layout.AddItemPropertyValuePair("Chart", "ShowLegend", true);
      layout.AddItemPropertyValuePair("Chart", "Created", new DateTime(2026, 12, 10, 9, 30, 0));
      layout.AddItemPropertyValuePair("Legend", "BackColor", Color.LightYellow);
      layout.AddItemPropertyValuePair("Legend", "Font", new Font("Arial", 9f, FontStyle.Bold));
      layout.AddItemPropertyValuePair("Legend", "Position", new object[] { 10, 20, 0.5 });
      // A dictionary value is printed by _Print as a nested sub-item rather than as a plain value.
      layout.AddItemPropertyValuePair("Legend", "Border", new Dictionary<string, object> { { "Visible", false }, { "Color", Color.FromArgb(255, 0, 0, 128) } });

      // Needs at least one argument; the same path and section name are used again when reading.
      layout.WriteToPfs(args[0], "Layout");

      var loaded = new CommonLayoutManager();
      // A separate manager ensures the printed content comes from the file, not from memory.
      loaded.ReadFromPfs(args[0], "Layout");
      foreach (var item in loaded.ItemsLayout)
      {
        _Print(item.Key, item.Value, string.Empty);
      }
    }

    private static void _Print(string itemName, Dictionary<string, object> properties, string indent)
    {
      Console.WriteLine("{0}[{1}]", indent, itemName);
      foreach (var kp in properties)
      {
        if (kp.Value is Dictionary<string, object>)
        {
          // Nested dictionaries recurse with two more spaces of indent.
          _Print(kp.Key, kp.Value as Dictionary<string, object>, indent + "  ");
          continue;
        }

        // Arrays print as joined elements, so object[] { 1, 2 } shows "1, 2"; the type name
        // printed is the array's.
        var value = kp.Value is object[] ? string.Join(", ", kp.Value as object[]) : kp.Value;
        Console.WriteLine("{0}  {1} = {2} ({3})", indent, kp.Key, value, kp.Value == null ? "null" : kp.Value.GetType().Name);
      }
    }
  }
}
