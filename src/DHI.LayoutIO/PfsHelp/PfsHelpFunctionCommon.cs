/*
 * Static helpers over DHI.PFS.PFSDllWrapper for working with PFS files. They load, create, write
 * and close trees, find sections, targets, keywords and parameters by name or by 1-based number,
 * and convert .NET values to and from PFS parameters and CLOB values. Writing works at the current
 * position of a tree: a keyword is added first and the parameter calls that follow attach to it,
 * while sections are opened and closed in pairs. Typed reads choose the PFS getter from the
 * requested type T, whereas the untyped PfsReadParam inspects the kind of value that is stored. A
 * lazily built ColorDictionary maps ARGB integers back to named colors.
 */
namespace DHI.LayoutIO.PfsHelp
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using DHI.PFS;
  using PFS = DHI.PFS.PFSDllWrapper;

  public static class PfsHelpFunctionCommon
  {
    #region 常用 Pfs 操作

    /// <summary>
    /// Used for DateTime values in PfsWriteParams and PfsWriteClob: a four-digit year, month and
    /// day separated by spaces, then a 24-hour time. The read side uses DateTime.Parse instead of
    /// this exact format.
    /// </summary>
    private const string DateTimeFormat = "yyyy MM dd HH:mm:ss";

    public static IntPtr pfsLoadFile(string filePath, bool quiet)
    {
      return PFS.pfsLoadFile(filePath, true);
    }

    public static IntPtr pfsCreate()
    {
      return PFS.pfsCreate();
    }

    public static void pfsClose(ref IntPtr handle)
    {
      PFS.pfsClose(ref handle);
    }

    public static void pfsWrite(IntPtr handle, string fileName)
    {
      PFS.pfsWrite(handle, fileName);
    }

    public static void PfsAddSection(IntPtr pfsSect, string sectName)
    {
      PFS.pfsAddSection(pfsSect, sectName);
    }

    public static void PfsEndSection(IntPtr pfsSect)
    {
      PFS.pfsEndSection(pfsSect);
    }

    public static IntPtr PfsGetSection(IntPtr pfsSect, string sectName, int sectNo)
    {
      // Finds a section by name and occurrence number; callers in this document pass 1 for the
      // first match and i + 1 when iterating.
      return PFS.pfsSectionByNameNum(pfsSect, sectName, sectNo);
    }

    public static IntPtr PfsGetSectionByNum(IntPtr pfsSect, int sectNo)
    {
      return PFS.pfsSectionByNum(pfsSect, sectNo);
    }

    public static IntPtr PfsKeywordByNum(IntPtr node, int keyNo)
    {
      return PFS.pfsKeywordByNum(node, keyNo);
    }

    public static bool IsFileName(IntPtr node)
    {
      return PFS.pfsIsFilename(node);
    }

    public static int PfsGetNoSections(IntPtr pfsSect)
    {
      return PFS.pfsGetNoSections(pfsSect);
    }

    public static int PfsGetNoKeyword(IntPtr pfsSection)
    {
      return PFS.pfsGetNoKeywords(pfsSection);
    }

    public static int PfsGetNoParam(IntPtr pfsKey)
    {
      return PFS.pfsGetNoParams(pfsKey);
    }

    public static string PfsGetName(IntPtr pfsSect)
    {
      return PFS.pfsGetName(pfsSect);
    }

    public static IntPtr PfsGetRoot(IntPtr pfsSect)
    {
      return PFS.pfsGetRoot(pfsSect);
    }

    public static void PfsAddTarget(IntPtr pfsHandle, string targetName)
    {
      PFS.pfsAddTarget(pfsHandle, targetName);
    }

    public static IntPtr PfsGetTarget(IntPtr pfsHandle, string targetName, int nNumber)
    {
      return PFS.pfsTargetByNameNum(pfsHandle, targetName, nNumber);
    }

    /// <summary>
    /// Two-step lookup: the keyword by name and occurrence, then its parameter by number. A missing
    /// keyword returns a zero handle, which lets the reading helpers fall back to their default.
    /// </summary>
    public static IntPtr PfsGetParam(IntPtr pfsSect, string keyword, int keywordNo, int paramNo)
    {
      IntPtr pfsKey = PFS.pfsKeywordByNameNum(pfsSect, keyword, keywordNo);
      if (pfsKey == IntPtr.Zero)
      {
        return IntPtr.Zero;
      }
      return PFS.pfsParamByNum(pfsKey, paramNo);
    }

    public static IntPtr PfsParamByNum(IntPtr pfsKey, int paramNo)
    {
      return PFS.pfsParamByNum(pfsKey, paramNo);
    }

    /// <summary>
    /// Returns defVal when the keyword or parameter is missing.
    /// </summary>
    public static string PfsReadFilename(IntPtr pfsSect, string keyword, int keywordNo, int paramNo, string defVal)
    {
      IntPtr pfsParam = PfsGetParam(pfsSect, keyword, keywordNo, paramNo);

      return pfsParam == IntPtr.Zero ? defVal : PFS.pfsGetFilename(pfsParam);
    }

    /// <summary>
    /// Returns a value whose type follows the stored kind: a bool, an int for integer numerics, a
    /// double for other numerics, or a string. A zero handle or any other kind returns null.
    /// </summary>
    public static object PfsReadParam(IntPtr pfsParam)
    {
      if (pfsParam == IntPtr.Zero)
      {
        return null;
      }

      object obj = null;
      if (PFS.pfsIsBool(pfsParam))
      {
        obj = PFS.pfsGetBool(pfsParam);
      }
      else if (PFS.pfsIsNumeric(pfsParam))
      {
        if (PFS.pfsNumericIsIntType(pfsParam))
        {
          obj = PFS.pfsGetInt(pfsParam);
        }
        else
        {
          obj = PFS.pfsGetDouble(pfsParam);
        }
      }
      else if (PFS.pfsIsString(pfsParam))
      {
        obj = PFS.pfsGetString(pfsParam);
      }

      return obj;
    }

    /// <summary>
    /// The getter is chosen by T rather than by the stored kind. Enums are read as int and then
    /// cast to T. A Color is read as an ARGB integer and a Font as FontConverter text, matching how
    /// PfsWriteParams writes them. Any type not listed throws PfsLoadException, and a zero handle
    /// returns defVal.
    /// </summary>
    public static T PfsReadParam<T>(IntPtr pfsParam, T defVal)
    {
      if (pfsParam == IntPtr.Zero)
      {
        return defVal;
      }

      object val = null;
      Type type = typeof(T);
      if (type == typeof(bool))
      {
        val = PFS.pfsGetBool(pfsParam);
      }
      else if (type == typeof(int) || type.IsEnum)
      {
        val = PFS.pfsGetInt(pfsParam);
      }
      else if (type == typeof(uint))
      {
        val = (uint)PFS.pfsGetInt(pfsParam);
      }
      else if (type == typeof(float))
      {
        val = PFS.pfsGetFloat(pfsParam);
      }
      else if (type == typeof(double))
      {
        val = PFS.pfsGetDouble(pfsParam);
      }
      else if (type == typeof(string))
      {
        val = PFS.pfsGetString(pfsParam);
      }
      else if (type == typeof(DateTime))
      {
        val = DateTime.Parse(PFS.pfsGetString(pfsParam));
      }
      else if (type == typeof(Guid))
      {
        val = new Guid(PFS.pfsGetString(pfsParam));
      }
      else if (type == typeof(Color))
      {
        val = Color.FromArgb(PFS.pfsGetInt(pfsParam));
      }
      else if (type == typeof(Font))
      {
        var converter = new FontConverter();
        val = converter.ConvertFromString(PFS.pfsGetString(pfsParam));
      }
      else
      {
        throw new PfsLoadException("Unsupported pfs param type");
      }
      return (T)val;
    }

    public static T PfsReadParam<T>(IntPtr pfsSect, string keyword, int keywordNo, int paramNo, T defVal)
    {
      IntPtr pfsParam = PfsGetParam(pfsSect, keyword, keywordNo, paramNo);

      // A missing keyword or parameter gives a zero handle, so defVal is returned.
      return PfsReadParam(pfsParam, defVal);
    }

    public static void PfsWriteFilename(IntPtr pfsRoot, string filename)
    {
      // An empty or null file name writes nothing.
      if (!string.IsNullOrEmpty(filename))
      {
        PFS.pfsAddFilename(pfsRoot, filename);
      }
    }

    public static void PfsWriteFilename(IntPtr pfsRoot, string keyword, string filename)
    {
      // If either keyword or filename is empty, nothing is written, not even the keyword.
      if (!string.IsNullOrEmpty(keyword) && !string.IsNullOrEmpty(filename))
      {
        PFS.pfsAddKeyword(pfsRoot, keyword);
        PFS.pfsAddFilename(pfsRoot, filename);
      }
    }

    /// <summary>
    /// Support types: bool, int, uint, enum, float, double, String, Guid, DateTime, Color, Font, Array of these types.
    /// </summary>
    public static void PfsWriteParams(IntPtr pfsRoot, params object[] paramList)
    {
      // Appends parameters to the most recently added keyword, in the order given.
      if (paramList == null)
      {
        return;
      }

      foreach (object par in paramList)
      {
        if (par is bool)
        {
          PFS.pfsAddBool(pfsRoot, (bool)par);
        }
        else if (par is int)
        {
          PFS.pfsAddInt(pfsRoot, (int)par);
        }
        else if (par is uint)
        {
          PFS.pfsAddInt(pfsRoot, (int)(uint)par);
        }
        else if (par is float)
        {
          PFS.pfsAddFloat(pfsRoot, (float)par);
        }
        else if (par is double)
        {
          PFS.pfsAddDouble(pfsRoot, (double)par);
        }
        else if (par == null || par is string)
        {
          // Null is written as an empty string, so it reads back as an empty string, not as null.
          PFS.pfsAddString(pfsRoot, (string)par ?? string.Empty);
        }
        else if (par is DateTime)
        {
          // Formatted with DateTimeFormat.
          PFS.pfsAddString(pfsRoot, ((DateTime)par).ToString(DateTimeFormat));
        }
        else if (par.GetType().IsEnum)
        {
          // A boxed enum fails the int test above, so enums reach this branch and are written as
          // their integer value.
          PFS.pfsAddInt(pfsRoot, (int)par);
        }
        else if (par is Guid)
        {
          PFS.pfsAddString(pfsRoot, ((Guid)par).ToString());
        }
        else if (par is Color)
        {
          PFS.pfsAddInt(pfsRoot, ((Color)par).ToArgb());
        }
        else if (par is Font)
        {
          var converter = new FontConverter();
          PFS.pfsAddString(pfsRoot, converter.ConvertToString(par));
        }
        else if (par is Array)
        {
          // Arrays are flattened recursively; for example, {1, {2.5, 3.0}} becomes three
          // parameters: int 1, double 2.5 and double 3.0.
          foreach (object item in par as Array)
          {
            PfsWriteParams(pfsRoot, item);
          }
        }
        else
        {
          // This exception type is also used on the write path for unsupported values.
          throw new PfsLoadException("Unsupported pfs param type");
        }
      }
    }

    /// <summary>
    /// Support types: bool, int, uint, enum, float, double, String, Guid, DateTime, Color, Font, Array of these types.
    /// </summary>
    public static void PfsWriteKeyword(IntPtr pfsRoot, string keyword, params object[] paramList)
    {
      // An empty keyword writes nothing, including its parameters.
      if (!string.IsNullOrEmpty(keyword))
      {
        PFS.pfsAddKeyword(pfsRoot, keyword);
        PfsWriteParams(pfsRoot, paramList);
      }
    }

    /// <summary>
    /// Support types: bool, int, uint, enum, float, double, String, Guid, DateTime, Array of these types.
    /// </summary>
    public static void PfsWriteClob(IntPtr pfsRoot, bool addClob, params object[] paramList)
    {
      // When addClob is true a new CLOB is opened; when false, values are appended to the current
      // CLOB. The recursive calls for array items pass false, so all items of an array end up in
      // one CLOB. Color and Font are not handled and reach the exception.
      if (addClob)
      {
        PFS.pfsAddClob(pfsRoot);
      }

      if (paramList == null)
      {
        return;
      }

      foreach (object par in paramList)
      {
        if (par is bool)
        {
          PFS.pfsAddClobBool(pfsRoot, (bool)par);
        }
        else if (par is int || par is uint)
        {
          // A uint is reinterpreted without overflow checking, so 4294967295 is stored as -1.
          PFS.pfsAddClobInt(pfsRoot, par is uint ? unchecked((int)(uint)par) : (int)par);
        }
        else if (par is float)
        {
          PFS.pfsAddClobFloat(pfsRoot, (float)par);
        }
        else if (par is double)
        {
          PFS.pfsAddClobDouble(pfsRoot, (double)par);
        }
        else if (par == null || par is string)
        {
          PFS.pfsAddClobString(pfsRoot, (string)par ?? string.Empty);
        }
        else if (par is DateTime)
        {
          PFS.pfsAddClobString(pfsRoot, ((DateTime)par).ToString(DateTimeFormat));
        }
        else if (par.GetType().IsEnum)
        {
          PFS.pfsAddClobInt(pfsRoot, (int)par);
        }
        else if (par is Guid)
        {
          PFS.pfsAddClobString(pfsRoot, ((Guid)par).ToString());
        }
        else if (par is Array)
        {
          foreach (object item in par as Array)
          {
            PfsWriteClob(pfsRoot, false, item);
          }
        }
        else
        {
          throw new PfsLoadException("Unsupported pfs CLOB param type");
        }
      }
    }

    /// <summary>
    /// Support types: bool, int, uint, enum, float, double, String, Guid, DateTime, and Array of these types.
    /// </summary>
    public static void PfsWriteClob(IntPtr pfsRoot, string keyword, params object[] paramList)
    {
      // Unlike PfsWriteKeyword, the keyword is added even when it is empty.
      PFS.pfsAddKeyword(pfsRoot, keyword);
      PfsWriteClob(pfsRoot, true, paramList);
    }

    /// <summary>
    /// Writes a file name as a CLOB parameter.
    /// </summary>
    public static void PfsWriteClobFilename(IntPtr pfsRoot, bool addClob, string filename)
    {
      // When addClob is false, the file name is appended to the CLOB that is already open.
      if (addClob)
      {
        PFS.pfsAddClob(pfsRoot);
      }
      PFS.pfsAddClobFilename(pfsRoot, filename);
    }

    /// <summary>
    /// Writes a keyword with a file name as a CLOB parameter.
    /// </summary>
    public static void PfsWriteClobFilename(IntPtr pfsRoot, string keyword, string filename)
    {
      PFS.pfsAddKeyword(pfsRoot, keyword);
      PfsWriteClobFilename(pfsRoot, true, filename);
    }

    public static string PfsReadClobFilename(IntPtr pfsClob)
    {
      return PFS.pfsGetClobFilename(pfsClob);
    }

    /// <summary>
    /// Support types: bool, int, uint, enum, float, double, String, Guid, DateTime
    /// </summary>
    public static T PfsReadClob<T>(IntPtr pfsClob)
    {
      // Mirrors PfsWriteClob: the getter is chosen by T, enums are read as int, and any type not
      // listed throws PfsLoadException.
      object val = null;
      Type type = typeof(T);
      if (type == typeof(bool))
      {
        val = PFS.pfsGetClobBool(pfsClob);
      }
      else if (type == typeof(int) || type.IsEnum)
      {
        val = PFS.pfsGetClobInt(pfsClob);
      }
      else if (type == typeof(uint))
      {
        val = (uint)PFS.pfsGetClobInt(pfsClob);
      }
      else if (type == typeof(float))
      {
        val = PFS.pfsGetClobFloat(pfsClob);
      }
      else if (type == typeof(double))
      {
        val = PFS.pfsGetClobDouble(pfsClob);
      }
      else if (type == typeof(string))
      {
        val = PFS.pfsGetClobString(pfsClob);
      }
      else if (type == typeof(DateTime))
      {
        val = DateTime.Parse(PFS.pfsGetClobString(pfsClob));
      }
      else if (type == typeof(Guid))
      {
        val = new Guid(PFS.pfsGetClobString(pfsClob));
      }
      else
      {
        throw new PfsLoadException("Unsupported pfs CLOB param type");
      }
      return (T)val;
    }

    #endregion

    #region Pfs for generic object serialization

    /// <summary>
    /// Filled on first access to ColorDictionary and then reused.
    /// </summary>
    private static Dictionary<int, Color> _colorDictionary;

    /// <summary>
    /// Maps each ARGB integer to the matching non-system known color. This lets a value read back
    /// from PFS compare equal to named colors such as Color.Black, since Color equality also
    /// compares names. When several known colors share one ARGB value, the last one enumerated
    /// wins.
    /// </summary>
    public static Dictionary<int, Color> ColorDictionary
    {
      get
      {
        if (_colorDictionary != null)
        {
          return _colorDictionary;
        }

        _colorDictionary = new Dictionary<int, Color>();
        var knownColors = Enum.GetValues(typeof(KnownColor));

        foreach (KnownColor knownColor in knownColors)
        {
          Color color = Color.FromKnownColor(knownColor);
          if (!color.IsSystemColor)
          {
            _colorDictionary[color.ToArgb()] = color;
          }
        }

        return _colorDictionary;
      }
    }

    /// <summary>
    /// Same lookup as PfsGetTarget: the target is found by name and occurrence number.
    /// </summary>
    public static IntPtr PfsTargetByNameNum(IntPtr pfsHandle, string secName, int targetNo)
    {
      return PFS.pfsTargetByNameNum(pfsHandle, secName, targetNo);
    }
    #endregion
  }

  /// <summary>
  /// Thrown by the typed read and write helpers when a value's type is not supported.
  /// </summary>
  public class PfsLoadException : Exception
  {
    public PfsLoadException() : base() { }
    public PfsLoadException(string message) : base(message) { }

    /// <summary>
    /// Serialization constructor, passed straight to the base Exception.
    /// </summary>
    protected PfsLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    public PfsLoadException(string message, Exception innerException) : base(message, innerException) { }

  }
}
