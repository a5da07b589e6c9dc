// Stand-in for DHI's native PFS library (DHI.PFS.PFSDllWrapper), which is not part of this project.
// It keeps a PFS tree of targets, sections, keywords and parameters in memory behind IntPtr handles,
// and writes it to and parses it from the PFS text form. Only the members that DHI.LayoutIO calls are here.
namespace DHI.PFS
{
  #region namespace using

  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text;

  #endregion

  public static class PFSDllWrapper
  {
    #region Tree

    private class Node
    {
      public IntPtr Handle;
      public string Name;
      public Node Parent;
      public bool IsSection;
      public object Value;
      public bool IsFilename;
      public bool IsClob;
      public int ClobNext;
      public List<Node> Children = new List<Node>();
      public Stack<Node> Open;
      public Node LastKeyword;
    }

    private static readonly Dictionary<IntPtr, Node> _nodes = new Dictionary<IntPtr, Node>();

    private static long _lastHandle;

    private static Node _Add(Node parent, string name, bool isSection, object value)
    {
      var node = new Node { Handle = new IntPtr(++_lastHandle), Name = name, Parent = parent, IsSection = isSection, Value = value };
      _nodes[node.Handle] = node;
      if (parent != null)
      {
        parent.Children.Add(node);
      }
      return node;
    }

    private static Node _Get(IntPtr handle)
    {
      Node node;
      return _nodes.TryGetValue(handle, out node) ? node : null;
    }

    private static Node _Root(IntPtr handle)
    {
      var node = _Get(handle);
      while (node.Parent != null)
      {
        node = node.Parent;
      }
      return node;
    }

    private static IntPtr _Find(IntPtr handle, bool sections, string name, int number)
    {
      var node = _Get(handle);
      var found = node == null ? null : node.Children.Where(c => c.IsSection == sections && (name == null || c.Name == name)).ElementAtOrDefault(number - 1);
      return found == null ? IntPtr.Zero : found.Handle;
    }

    private static void _Forget(Node node)
    {
      _nodes.Remove(node.Handle);
      node.Children.ForEach(_Forget);
    }

    #endregion

    #region Files

    public static IntPtr pfsCreate()
    {
      var root = _Add(null, string.Empty, true, null);
      root.Open = new Stack<Node>();
      root.Open.Push(root);
      return root.Handle;
    }

    public static void pfsClose(ref IntPtr handle)
    {
      if (_Get(handle) != null)
      {
        _Forget(_Root(handle));
      }
      handle = IntPtr.Zero;
    }

    public static IntPtr pfsLoadFile(string filePath, bool quiet)
    {
      IntPtr root = pfsCreate();
      try
      {
        var open = _Get(root).Open;
        foreach (var rawLine in File.ReadAllLines(filePath))
        {
          var line = rawLine.Trim();
          if (line.Length == 0 || line.StartsWith("//"))
          {
            continue;
          }
          if (line.StartsWith("[") && line.EndsWith("]"))
          {
            open.Push(_Add(open.Peek(), line.Substring(1, line.Length - 2), true, null));
          }
          else if (line.StartsWith("EndSect") && open.Count > 1)
          {
            open.Pop();
          }
          else
          {
            int equals = line.IndexOf('=');
            if (equals < 1)
            {
              throw new FormatException(line);
            }
            var keyword = _Add(open.Peek(), line.Substring(0, equals).Trim(), false, null);
            foreach (var token in _Split(line.Substring(equals + 1)))
            {
              _ParseParam(keyword, token);
            }
          }
        }
        if (open.Count != 1)
        {
          throw new FormatException("Missing EndSect");
        }
        return root;
      }
      catch (Exception)
      {
        pfsClose(ref root);
        return IntPtr.Zero;
      }
    }

    public static void pfsWrite(IntPtr handle, string fileName)
    {
      var text = new StringBuilder();
      _WriteSection(_Root(handle), 0, text);
      File.WriteAllText(fileName, text.ToString());
    }

    private static void _WriteSection(Node section, int depth, StringBuilder text)
    {
      var indent = new string(' ', 3 * depth);
      foreach (var child in section.Children)
      {
        if (child.IsSection)
        {
          text.AppendLine(indent + "[" + child.Name + "]");
          _WriteSection(child, depth + 1, text);
          text.AppendLine(indent + "EndSect  // " + child.Name);
          text.AppendLine();
        }
        else
        {
          text.AppendLine(indent + child.Name + " = " + string.Join(", ", child.Children.Select(_Format)));
        }
      }
    }

    private static string _Format(Node param)
    {
      if (param.IsClob)
      {
        return "<CLOB:" + string.Join(",", param.Children.Select(_Format)) + ">";
      }
      if (param.IsFilename)
      {
        return "|" + param.Value + "|";
      }
      if (param.Value is string)
      {
        return "'" + param.Value + "'";
      }
      if (param.Value is bool)
      {
        return (bool)param.Value ? "true" : "false";
      }
      var number = ((IFormattable)param.Value).ToString(param.Value is int ? "D" : "R", CultureInfo.InvariantCulture);
      return param.Value is int || number.IndexOfAny(new[] { '.', 'E' }) >= 0 ? number : number + ".0";
    }

    // Splits a parameter list on the commas that stand outside quotes, file names and CLOBs, up to a comment.
    private static List<string> _Split(string text)
    {
      var tokens = new List<string>();
      var token = new StringBuilder();
      char quote = '\0';
      int depth = 0;
      for (int i = 0; i < text.Length; i++)
      {
        char c = text[i];
        if (quote != '\0')
        {
          quote = c == quote ? '\0' : quote;
        }
        else if (c == '\'' || c == '|')
        {
          quote = c;
        }
        else if (c == '<' || c == '>')
        {
          depth += c == '<' ? 1 : -1;
        }
        else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/' && depth == 0)
        {
          break;
        }
        else if (c == ',' && depth == 0)
        {
          tokens.Add(token.ToString().Trim());
          token.Clear();
          continue;
        }
        token.Append(c);
      }
      if (quote != '\0' || depth != 0)
      {
        throw new FormatException(text);
      }
      if (token.ToString().Trim().Length > 0 || tokens.Count > 0)
      {
        tokens.Add(token.ToString().Trim());
      }
      return tokens;
    }

    private static void _ParseParam(Node parent, string token)
    {
      if (token.StartsWith("<CLOB:") && token.EndsWith(">"))
      {
        var clob = _Add(parent, null, false, null);
        clob.IsClob = true;
        _Split(token.Substring(6, token.Length - 7)).ForEach(t => _ParseParam(clob, t));
      }
      else if (token.Length > 1 && (token[0] == '\'' || token[0] == '|') && token[token.Length - 1] == token[0])
      {
        _Add(parent, null, false, token.Substring(1, token.Length - 2)).IsFilename = token[0] == '|';
      }
      else if (token == "true" || token == "false")
      {
        _Add(parent, null, false, token == "true");
      }
      else
      {
        int intValue;
        object value = int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue) ? (object)intValue : double.Parse(token, CultureInfo.InvariantCulture);
        _Add(parent, null, false, value);
      }
    }

    #endregion

    #region Writing

    public static void pfsAddTarget(IntPtr handle, string name)
    {
      var root = _Root(handle);
      root.Open.Clear();
      root.Open.Push(root);
      root.Open.Push(_Add(root, name, true, null));
    }

    public static void pfsAddSection(IntPtr handle, string name)
    {
      var open = _Root(handle).Open;
      open.Push(_Add(open.Peek(), name, true, null));
    }

    public static void pfsEndSection(IntPtr handle)
    {
      var open = _Root(handle).Open;
      if (open.Count > 1)
      {
        open.Pop();
      }
    }

    public static void pfsAddKeyword(IntPtr handle, string name)
    {
      var root = _Root(handle);
      root.LastKeyword = _Add(root.Open.Peek(), name, false, null);
    }

    private static void _AddParam(IntPtr handle, object value, bool isFilename = false)
    {
      _Add(_Root(handle).LastKeyword, null, false, value).IsFilename = isFilename;
    }

    public static void pfsAddBool(IntPtr handle, bool value)
    {
      _AddParam(handle, value);
    }

    public static void pfsAddInt(IntPtr handle, int value)
    {
      _AddParam(handle, value);
    }

    public static void pfsAddFloat(IntPtr handle, float value)
    {
      _AddParam(handle, value);
    }

    public static void pfsAddDouble(IntPtr handle, double value)
    {
      _AddParam(handle, value);
    }

    public static void pfsAddString(IntPtr handle, string value)
    {
      _AddParam(handle, value);
    }

    public static void pfsAddFilename(IntPtr handle, string value)
    {
      _AddParam(handle, value, true);
    }

    public static void pfsAddClob(IntPtr handle)
    {
      _Add(_Root(handle).LastKeyword, null, false, null).IsClob = true;
    }

    private static void _AddClobValue(IntPtr handle, object value, bool isFilename = false)
    {
      _Add(_Root(handle).LastKeyword.Children.Last(), null, false, value).IsFilename = isFilename;
    }

    public static void pfsAddClobBool(IntPtr handle, bool value)
    {
      _AddClobValue(handle, value);
    }

    public static void pfsAddClobInt(IntPtr handle, int value)
    {
      _AddClobValue(handle, value);
    }

    public static void pfsAddClobFloat(IntPtr handle, float value)
    {
      _AddClobValue(handle, value);
    }

    public static void pfsAddClobDouble(IntPtr handle, double value)
    {
      _AddClobValue(handle, value);
    }

    public static void pfsAddClobString(IntPtr handle, string value)
    {
      _AddClobValue(handle, value);
    }

    public static void pfsAddClobFilename(IntPtr handle, string value)
    {
      _AddClobValue(handle, value, true);
    }

    #endregion

    #region Reading

    public static IntPtr pfsGetRoot(IntPtr handle)
    {
      return _Root(handle).Handle;
    }

    public static IntPtr pfsTargetByNameNum(IntPtr handle, string name, int number)
    {
      return _Find(pfsGetRoot(handle), true, name, number);
    }

    public static IntPtr pfsSectionByNameNum(IntPtr handle, string name, int number)
    {
      return _Find(handle, true, name, number);
    }

    public static IntPtr pfsSectionByNum(IntPtr handle, int number)
    {
      return _Find(handle, true, null, number);
    }

    public static IntPtr pfsKeywordByNameNum(IntPtr handle, string name, int number)
    {
      return _Find(handle, false, name, number);
    }

    public static IntPtr pfsKeywordByNum(IntPtr handle, int number)
    {
      return _Find(handle, false, null, number);
    }

    public static IntPtr pfsParamByNum(IntPtr handle, int number)
    {
      return _Find(handle, false, null, number);
    }

    public static int pfsGetNoSections(IntPtr handle)
    {
      return _Get(handle).Children.Count(c => c.IsSection);
    }

    public static int pfsGetNoKeywords(IntPtr handle)
    {
      return _Get(handle).Children.Count(c => !c.IsSection);
    }

    public static int pfsGetNoParams(IntPtr handle)
    {
      return _Get(handle).Children.Count;
    }

    public static string pfsGetName(IntPtr handle)
    {
      return _Get(handle).Name;
    }

    public static bool pfsIsBool(IntPtr handle)
    {
      return _Get(handle).Value is bool;
    }

    public static bool pfsIsNumeric(IntPtr handle)
    {
      var value = _Get(handle).Value;
      return value is int || value is float || value is double;
    }

    public static bool pfsNumericIsIntType(IntPtr handle)
    {
      return _Get(handle).Value is int;
    }

    public static bool pfsIsString(IntPtr handle)
    {
      var node = _Get(handle);
      return node.Value is string && !node.IsFilename;
    }

    public static bool pfsIsFilename(IntPtr handle)
    {
      return _Get(handle).IsFilename;
    }

    public static bool pfsGetBool(IntPtr handle)
    {
      return (bool)_Get(handle).Value;
    }

    public static int pfsGetInt(IntPtr handle)
    {
      return Convert.ToInt32(_Get(handle).Value, CultureInfo.InvariantCulture);
    }

    public static float pfsGetFloat(IntPtr handle)
    {
      return Convert.ToSingle(_Get(handle).Value, CultureInfo.InvariantCulture);
    }

    public static double pfsGetDouble(IntPtr handle)
    {
      return Convert.ToDouble(_Get(handle).Value, CultureInfo.InvariantCulture);
    }

    public static string pfsGetString(IntPtr handle)
    {
      return Convert.ToString(_Get(handle).Value, CultureInfo.InvariantCulture);
    }

    public static string pfsGetFilename(IntPtr handle)
    {
      return pfsGetString(handle);
    }

    private static IntPtr _NextClobValue(IntPtr handle)
    {
      var clob = _Get(handle);
      return clob.Children[clob.ClobNext++].Handle;
    }

    public static bool pfsGetClobBool(IntPtr handle)
    {
      return pfsGetBool(_NextClobValue(handle));
    }

    public static int pfsGetClobInt(IntPtr handle)
    {
      return pfsGetInt(_NextClobValue(handle));
    }

    public static float pfsGetClobFloat(IntPtr handle)
    {
      return pfsGetFloat(_NextClobValue(handle));
    }

    public static double pfsGetClobDouble(IntPtr handle)
    {
      return pfsGetDouble(_NextClobValue(handle));
    }

    public static string pfsGetClobString(IntPtr handle)
    {
      return pfsGetString(_NextClobValue(handle));
    }

    public static string pfsGetClobFilename(IntPtr handle)
    {
      return pfsGetString(_NextClobValue(handle));
    }

    #endregion
  }
}
