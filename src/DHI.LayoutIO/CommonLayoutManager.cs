/*
 * Keeps a two-level layout store, mapping an item name to a map of property names and values, and
 * converts it to and from PFS files and XML. Values may be scalars, arrays, nested
 * Dictionary<string, object> maps or DictionaryPfsNode wrappers. On the PFS side each item becomes
 * a section, nested maps become subsections and other values become keywords; DateTime, Color and
 * Font travel as prefixed strings that the reader turns back into typed values. On the XML side
 * each item becomes an Item element whose Property children record the assembly-qualified type and
 * invariant-culture text. Both read paths clear the store first, so loading replaces the content
 * instead of merging, and DictionaryPfsNode values survive only the PFS path.
 */
namespace DHI.LayoutIO
{
  #region namespace using

  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.Text.RegularExpressions;
  using System.Xml;
  using DHI.LayoutIO.PfsHelp;
  using PFS = DHI.PFS.PFSDllWrapper;

  #endregion

  public class CommonLayoutManager
  {
    #region Fields

    /// <summary>
    /// Keyed by item name; each inner dictionary maps a property name to its value, and that value
    /// may itself be a nested dictionary.
    /// </summary>
    private Dictionary<string, Dictionary<string, object>> _allLayoutItems = new Dictionary<string, Dictionary<string, object>>();

    #endregion

    #region Properties

    /// <summary>
    /// Returns the live store rather than a copy, so changes made through it are what the write
    /// methods emit.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> ItemsLayout
    {
      get { return _allLayoutItems; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns the live property map for the item, or null for a null, empty or unknown name.
    /// </summary>
    public Dictionary<string, object> ItemLayoutProperties(string itemName)
    {
      if (!string.IsNullOrEmpty(itemName) && _allLayoutItems.ContainsKey(itemName))
      {
        return _allLayoutItems[itemName];
      }

      return null;
    }

    /// <summary>
    /// Returns null for a missing item or key and also for a property stored as null, so callers
    /// can't tell these cases apart.
    /// </summary>
    public object this[string itemName, string key]
    {
      get
      {
        if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(key) && _allLayoutItems.ContainsKey(itemName) && _allLayoutItems[itemName].ContainsKey(key))
        {
          return _allLayoutItems[itemName][key];
        }

        return null;
      }
    }

    /// <summary>
    /// Writes each item as a section at the current PFS position. Each AddSection is closed by
    /// EndSection before the next item, which keeps the items as siblings.
    /// </summary>
    public void WriteToPfs(IntPtr pfsRootHandle)
    {
      foreach (var propItem in _allLayoutItems)
      {
        PfsHelpFunctionCommon.PfsAddSection(pfsRootHandle, propItem.Key);
        _WriteToPfs(pfsRootHandle, propItem.Value);
        PfsHelpFunctionCommon.PfsEndSection(pfsRootHandle);
      }
    }

    /// <summary>
    /// Builds a new PFS tree with one target, writes all items into it and saves it to filePath.
    /// The tree is closed in finally even if writing throws.
    /// </summary>
    public bool WriteToPfs(string filePath, string targetName)
    {
      if (string.IsNullOrEmpty(targetName))
      {
        throw new ArgumentException("Target name");
      }

      IntPtr pfsRoot = IntPtr.Zero;

      try
      {
        pfsRoot = PfsHelpFunctionCommon.pfsCreate();
        if (pfsRoot != IntPtr.Zero)
        {
          // create target
          PfsHelpFunctionCommon.PfsAddTarget(pfsRoot, targetName);
          // Items are written under the target that was just added, so the target must exist
          // before any section is added.
          WriteToPfs(pfsRoot);
          // The file is saved only after the whole tree has been built.
          PfsHelpFunctionCommon.pfsWrite(pfsRoot, filePath);
        }
      }
      finally
      {
        if (pfsRoot != IntPtr.Zero)
        {
          PfsHelpFunctionCommon.pfsClose(ref pfsRoot);
        }
      }

      return true;
    }

    /// <summary>
    /// Replaces the store with the sections found directly under the handle, and each section name
    /// becomes an item name. A zero handle leaves the store empty. Two sections with the same name
    /// make Dictionary.Add throw partway through, after the earlier items are already stored.
    /// </summary>
    public void ReadFromPfs(IntPtr targetOrSectionHandle)
    {
      _allLayoutItems.Clear();
      if (targetOrSectionHandle == IntPtr.Zero)
      {
        return;
      }

      int cnt = PfsHelpFunctionCommon.PfsGetNoSections(targetOrSectionHandle);
      for (int i = 0; i < cnt; i++)
      {
        // PFS section numbers start at 1, hence i + 1.
        var sectionHandle = PfsHelpFunctionCommon.PfsGetSectionByNum(targetOrSectionHandle, i + 1);
        var sectionName = PfsHelpFunctionCommon.PfsGetName(sectionHandle);

        var propValues = new Dictionary<string, object>();
        _ReadFromPfs(sectionHandle, propValues);

        _allLayoutItems.Add(sectionName, propValues);
      }
    }

    /// <summary>
    /// Loads the file, takes the first target named targetName and reads its sections. A zero
    /// target handle leaves the store empty. The loaded tree is closed in finally whether or not
    /// reading succeeds.
    /// </summary>
    public void ReadFromPfs(string filePath, string targetName)
    {
      if (string.IsNullOrEmpty(targetName))
      {
        throw new ArgumentException("target name");
      }

      IntPtr rootHandle = IntPtr.Zero;
      try
      {
        rootHandle = PfsHelpFunctionCommon.pfsLoadFile(filePath, true);
        // A zero root handle means the file did not load, and this is reported as an exception
        // rather than as an empty layout.
        if (rootHandle == IntPtr.Zero)
        {
          throw new Exception("Invalid project file.");
        }

        var targetHandle = PfsHelpFunctionCommon.PfsGetTarget(rootHandle, targetName, 1);
        ReadFromPfs(targetHandle);
      }
      finally
      {
        if (rootHandle != IntPtr.Zero)
        {
          PfsHelpFunctionCommon.pfsClose(ref rootHandle);
        }
      }
    }

    /// <summary>
    /// Appends one Item element per item to node. The item name goes in a name attribute and the
    /// properties become Property children. Elements are created through node.OwnerDocument, so
    /// node can't be an XmlDocument itself, because that has no OwnerDocument.
    /// </summary>
    public void WriteToXml(XmlNode node)
    {
      foreach (var propItem in _allLayoutItems)
      {
        var itemElement = node.OwnerDocument.CreateElement("Item");
        itemElement.SetAttribute("name", propItem.Key);
        _WriteToXml(itemElement, propItem.Value);
        node.AppendChild(itemElement);
      }
    }

    /// <summary>
    /// Clears the store and rebuilds it from the direct Item children of node. A repeated item name
    /// makes Dictionary.Add throw.
    /// </summary>
    public void ReadFromXml(XmlNode node)
    {
      _allLayoutItems.Clear();
      foreach (XmlElement itemElement in node.SelectNodes("Item"))
      {
        var propValues = new Dictionary<string, object>();
        _ReadFromXml(itemElement, propValues);
        _allLayoutItems.Add(itemElement.GetAttribute("name"), propValues);
      }
    }

    /// <summary>
    /// Creates the item on first use, then inserts or overwrites the property. Calling twice with
    /// the same names keeps only the last value, and a null propValue is stored as null.
    /// </summary>
    public void AddItemPropertyValuePair(string itemName, string propName, object propValue)
    {
      if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(propName))
      {
        throw new Exception("Invalid Item name or property name.");
      }

      if (!_allLayoutItems.ContainsKey(itemName))
      {
        _allLayoutItems.Add(itemName, new Dictionary<string, object>());
      }

      var propCollection = _allLayoutItems[itemName];
      if (propCollection != null)
      {
        if (!propCollection.ContainsKey(propName))
        {
          propCollection.Add(propName, propValue);
        }
        else
        {
          propCollection[propName] = propValue;
        }
      }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Writes one property map at the current PFS position. The exact runtime type of each value
    /// picks its encoding, so a subclass of a listed type falls to the generic keyword branch.
    /// </summary>
    private void _WriteToPfs(IntPtr pfsHandle, Dictionary<string, object> propValues)
    {
      if (pfsHandle != IntPtr.Zero)
      {
        foreach (var kp in propValues)
        {
          if (kp.Value == null)
          {
            // A null value is written as a keyword with an empty string, so it reads back as an
            // empty string, not as null.
            PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, string.Empty);
            continue;
          }

          var propType = kp.Value.GetType();
          if (propType == typeof(DateTime))
          {
            // The DateTime is written with its current-culture ToString text after the prefix. The
            // reader strips the 11-character prefix and parses the rest with DateTime.TryParse.
            string valStr = string.Format("@DateTime@:{0}", kp.Value);
            PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, valStr);
          }
          else if (propType == typeof(Color))
          {
            // A Color is stored as its ARGB integer after an 8-character prefix; for example,
            // opaque black gives @Color@:-16777216.
            string valStr = string.Format("@Color@:{0}", ((Color)kp.Value).ToArgb());
            PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, valStr);
          }
          else if (propType == typeof(Font))
          {
            FontConverter converter = new FontConverter();
            // A Font is stored as FontConverter text after a 7-character prefix.
            string valStr = string.Format("@Font@:{0}", converter.ConvertToString(kp.Value));

            PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, valStr);
          }

          // Save string value. Strings that look like file paths are saved as file names.
          else if (propType == typeof(string))
          {
            // Matches text that starts with a drive root such as C:\ or with two backslashes and a
            // word, such as \\server. Only matching strings are written as PFS file names; all
            // other strings are written as plain string keywords.
            Regex regex = new Regex(@"^(([a-zA-Z]:\\)|(\\{2}\w+)\$?)((([^/\\\?\*])(\\?))*)$");

            if (regex.IsMatch(kp.Value as string))
            {
              PfsHelpFunctionCommon.PfsWriteFilename(pfsHandle, kp.Key, kp.Value as string);
            }
            else
            {
              PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, kp.Value);
            }
          }

          // Save dictionary string, object.
          else if (propType == typeof(Dictionary<string, object>))
          {
            // A nested map becomes a subsection, written recursively at the same handle between
            // AddSection and EndSection.
            PfsHelpFunctionCommon.PfsAddSection(pfsHandle, kp.Key);
            _WriteToPfs(pfsHandle, kp.Value as Dictionary<string, object>);
            PfsHelpFunctionCommon.PfsEndSection(pfsHandle);
          }
          else if (propType == typeof(DictionaryPfsNode))
          {
            var node = kp.Value as DictionaryPfsNode;
            PfsHelpFunctionCommon.PfsAddSection(pfsHandle, kp.Key);
            // The node's type and method names are written first as a dictionary_pfs_node keyword,
            // which lets the reader recognise the section and recreate the object. The wrapped
            // object then writes its own content.
            node.WritePfsTypeMethodInfo(pfsHandle);
            node.WriteToPfs(pfsHandle);
            PfsHelpFunctionCommon.PfsEndSection(pfsHandle);
          }
          else
          {
            // Numbers, bools, enums, arrays and other values go to PfsWriteKeyword. An array is
            // flattened into several parameters of one keyword.
            PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, kp.Key, kp.Value);
          }
        }
      }
    }

    /// <summary>
    /// Fills keyValueCollections from one PFS section, reading subsections first and keywords
    /// second. A keyword whose name matches an already added subsection or an earlier keyword is
    /// skipped. A duplicate subsection name makes Add throw.
    /// </summary>
    private void _ReadFromPfs(IntPtr pfsHandle, Dictionary<string, object> keyValueCollections)
    {
      if (pfsHandle != IntPtr.Zero)
      {
        int cnt = PfsHelpFunctionCommon.PfsGetNoSections(pfsHandle);
        for (int i = 0; i < cnt; i++)
        {
          var subProValues = new Dictionary<string, object>();

          var sectionHandle = PfsHelpFunctionCommon.PfsGetSectionByNum(pfsHandle, i + 1);
          if (sectionHandle != IntPtr.Zero)
          {
            var sectionName = PfsHelpFunctionCommon.PfsGetName(sectionHandle);
            // A section that carries a dictionary_pfs_node keyword is rebuilt as a
            // DictionaryPfsNode object instead of a plain map. Its keywords are not copied into a
            // dictionary.
            if (DictionaryPfsNode.IsDictionaryPfsSection(sectionHandle))
            {
              var node = DictionaryPfsNode.ReadDictionaryPfsNode(sectionHandle);
              node.ReadFromPfs(sectionHandle);
              keyValueCollections.Add(sectionName, node);
              continue;
            }

            // A plain subsection is read recursively into its own fresh map.
            _ReadFromPfs(sectionHandle, subProValues);
            keyValueCollections.Add(sectionName, subProValues);
          }
        }

        cnt = PfsHelpFunctionCommon.PfsGetNoKeyword(pfsHandle);
        for (int i = 0; i < cnt; i++)
        {
          var keyNode = PfsHelpFunctionCommon.PfsKeywordByNum(pfsHandle, i + 1);
          if (keyNode != IntPtr.Zero)
          {
            var keyName = PfsHelpFunctionCommon.PfsGetName(keyNode);
            int noOfItems = PfsHelpFunctionCommon.PfsGetNoParam(keyNode);
            // Keywords without parameters are not stored.
            if (noOfItems > 0)
            {
              var paramValues = new object[noOfItems];
              for (int j = 0; j < noOfItems; j++)
              {
                var pfsParam = PfsHelpFunctionCommon.PfsParamByNum(keyNode, j + 1);
                if (pfsParam != IntPtr.Zero)
                {
                  if (PfsHelpFunctionCommon.IsFileName(pfsParam))
                  {
                    // A file-name parameter is read again by keyword name and position j + 1
                    // through the parent section, instead of through pfsParam.
                    paramValues[j] = PfsHelpFunctionCommon.PfsReadFilename(pfsHandle, keyName, 1, j + 1, string.Empty);
                  }
                  else
                  {
                    paramValues[j] = PfsHelpFunctionCommon.PfsReadParam(pfsParam);
                    if (paramValues[j] != null && paramValues[j] is string)
                    {
                      string str = paramValues[j] as string;
                      Regex regColor = new Regex(@"^@Color@:.*");
                      Regex regFont = new Regex(@"^@Font@:.*");
                      Regex regDateTime = new Regex(@"^@DateTime@:.*");
                      // Strings that carry a prefix written by _WriteToPfs are turned back into
                      // typed values. For Color and DateTime, the prefixed string is kept if the
                      // rest fails to parse.
                      if (regColor.IsMatch(str))
                      {
                        int colorArgb;
                        // Remove(0, 8) strips @Color@:, so @Color@:-16777216 leaves -16777216.
                        if (int.TryParse(str.Remove(0, 8), out colorArgb))
                        {
                          // Values that match a known non-system color come back as that named
                          // Color; any other value becomes an unnamed FromArgb color.
                          paramValues[j] = PfsHelpFunctionCommon.ColorDictionary.ContainsKey(colorArgb) ? PfsHelpFunctionCommon.ColorDictionary[colorArgb] : Color.FromArgb(colorArgb);
                        }
                      }
                      else if (regFont.IsMatch(str))
                      {
                        FontConverter converter = new FontConverter();
                        paramValues[j] = converter.ConvertFromString(str.Remove(0, 7));
                      }
                      else if (regDateTime.IsMatch(str))
                      {
                        DateTime dtVal;
                        if (DateTime.TryParse(str.Remove(0, 11), out dtVal))
                        {
                          paramValues[j] = dtVal;
                        }
                      }
                    }
                  }
                }
              }

              // More than one parameter is stored as an object[], and a single parameter is stored
              // as the scalar itself. For example, an array {5, 7} reads back as object[] {5, 7},
              // a one-element array {5} reads back as 5, and an int[] comes back as object[].
              if (noOfItems > 1)
              {
                if (!keyValueCollections.ContainsKey(keyName))
                {
                  keyValueCollections.Add(keyName, paramValues);
                }
              }
              else if (noOfItems > 0)
              {
                if (!keyValueCollections.ContainsKey(keyName))
                {
                  keyValueCollections.Add(keyName, paramValues[0]);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// DictionaryPfsNode values are left out, so they are lost in a round trip through XML.
    /// </summary>
    private void _WriteToXml(XmlElement element, Dictionary<string, object> propValues)
    {
      foreach (var kp in propValues)
      {
        // DictionaryPfsNode values know only Pfs handles.
        if (!(kp.Value is DictionaryPfsNode))
        {
          var propElement = element.OwnerDocument.CreateElement("Property");
          propElement.SetAttribute("name", kp.Key);
          _WriteValueToXml(propElement, kp.Value);
          element.AppendChild(propElement);
        }
      }
    }

    /// <summary>
    /// A null value leaves the element without a type attribute, and _ReadValueFromXml turns that
    /// back into null. Otherwise the assembly-qualified type name is recorded so the reader can
    /// pick the matching converter.
    /// </summary>
    private void _WriteValueToXml(XmlElement element, object value)
    {
      if (value == null)
      {
        return;
      }

      element.SetAttribute("type", value.GetType().AssemblyQualifiedName);
      if (value is Dictionary<string, object>)
      {
        _WriteToXml(element, value as Dictionary<string, object>);
      }
      else if (value is Array)
      {
        // Each array item gets its own Value element carrying its own type, so an object[] holding
        // mixed types round-trips item by item.
        foreach (object item in value as Array)
        {
          var itemElement = element.OwnerDocument.CreateElement("Value");
          _WriteValueToXml(itemElement, item);
          element.AppendChild(itemElement);
        }
      }
      else
      {
        // Scalars are written with their TypeDescriptor converter in invariant culture, so the
        // text does not depend on the machine's culture settings.
        element.InnerText = TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
      }
    }

    private void _ReadFromXml(XmlElement element, Dictionary<string, object> keyValueCollections)
    {
      foreach (XmlElement propElement in element.SelectNodes("Property"))
      {
        // Uses the indexer, so a repeated Property name overwrites the earlier value instead of
        // throwing.
        keyValueCollections[propElement.GetAttribute("name")] = _ReadValueFromXml(propElement);
      }
    }

    private object _ReadValueFromXml(XmlElement element)
    {
      var typeName = element.GetAttribute("type");
      if (string.IsNullOrEmpty(typeName))
      {
        return null;
      }

      var type = Type.GetType(typeName);
      if (type == typeof(Dictionary<string, object>))
      {
        var subProValues = new Dictionary<string, object>();
        _ReadFromXml(element, subProValues);
        return subProValues;
      }

      if (type.IsArray)
      {
        var itemElements = element.SelectNodes("Value");
        // The array is created with the recorded element type and filled from the Value children
        // in document order.
        var array = Array.CreateInstance(type.GetElementType(), itemElements.Count);
        for (int i = 0; i < itemElements.Count; i++)
        {
          array.SetValue(_ReadValueFromXml(itemElements[i] as XmlElement), i);
        }
        return array;
      }

      // All other values are parsed back with the same invariant converter that wrote them.
      return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(element.InnerText);
    }
    #endregion
  }
}
