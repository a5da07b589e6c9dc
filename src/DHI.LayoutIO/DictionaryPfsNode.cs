namespace DHI.LayoutIO
{
  #region namespace using

  using System;
  using System.Reflection;
  using DHI.LayoutIO.PfsHelp;

  #endregion

  /// <summary>
  /// DictionaryPfsNode is used in the Dictionary parts in the <see cref="CommonLayoutManager"/> class.
  /// And it is a wrapper class for the dynamic Pfs save and load in the Pfs file.
  /// </summary>
  public class DictionaryPfsNode
  {
    #region Fields

    /// <summary>
    /// Instance of the object need to be saved and loaded in the Pfs file.
    /// </summary>
    private object _instance;

    /// <summary>
    /// The ReadFromPfs method info in the instance object. 
    /// </summary>
    private MethodInfo _readMethodInfo;

    /// <summary>
    /// The WriteToPfs method info in the instance object.
    /// </summary>
    private MethodInfo _writeMethodInfo;

    #endregion

    #region Constructors

    /// <summary>
    /// This constructor is used to create the object need stored in the Pfs file.
    /// </summary>
    /// <param name="type">Class type of the object.</param>
    /// <param name="readMethod">ReadFromPfs method. The parameter of the method must handle a IntPtr handle of Pfs file.</param>
    /// <param name="writeMethod">WriteToPfs method. The parameter of the method must handle a IntPtr handle of Pfs file.</param>
    public DictionaryPfsNode(string type, string readMethod, string writeMethod)
    {
      // Type.GetType needs the assembly-qualified name, which WritePfsTypeMethodInfo stores; the
      // type needs a public parameterless constructor.
      Type classType = Type.GetType(type);
      _instance = Activator.CreateInstance(classType);
      if (_instance != null)
      {
        // Lookup is by name among public methods; an unknown name leaves the method null, and
        // overloaded names throw AmbiguousMatchException.
        _readMethodInfo = classType.GetMethod(readMethod);
        _writeMethodInfo = classType.GetMethod(writeMethod);
      }
    }

    /// <summary>
    /// This constructor is used to handle object and instance for object storing and loading.
    /// </summary>
    /// <param name="instance">Instance of a object.</param>
    /// <param name="readMethod">Read method name.</param>
    /// <param name="writeMethod">Write method name.</param>
    public DictionaryPfsNode(object instance, string readMethod, string writeMethod)
    {
      _instance = instance;

      if (_instance != null)
      {
        _readMethodInfo = instance.GetType().GetMethod(readMethod);
        _writeMethodInfo = instance.GetType().GetMethod(writeMethod);
      }
    }

    #endregion

    #region Properties

    /// <summary>
    /// The instance of the object in the DictionaryPfsNode.
    /// </summary>
    public object Instance { get { return _instance; } }

    #endregion

    #region Methods

    /// <summary>
    /// Read the object from a Pfs file.
    /// </summary>
    /// <param name="handle">The section handle of the object in the Pfs file.</param>
    internal void ReadFromPfs(IntPtr handle)
    {
      if (_instance != null && _readMethodInfo != null)
      {
        // The method receives the section handle as its only argument; exceptions it throws arrive
        // wrapped in TargetInvocationException.
        _readMethodInfo.Invoke(_instance, new object[] { handle });
      }
    }

    /// <summary>
    /// Write the object to the Pfs file.
    /// </summary>
    /// <param name="handle">The section handle of the object in the Pfs file.</param>
    internal void WriteToPfs(IntPtr handle)
    {
      if (_instance != null && _writeMethodInfo != null)
      {
        _writeMethodInfo.Invoke(_instance, new object[] { handle });
      }
    }

    /// <summary>
    /// Save type method name in the Pfs to identify if the object is a dictionary serial pfs node.
    /// </summary>
    /// <param name="pfsHandle">The Pfs file handle.</param>
    internal void WritePfsTypeMethodInfo(IntPtr pfsHandle)
    {
      // The marker is written only when both methods resolved; otherwise the section reads back as
      // a plain dictionary.
      if (_instance != null && _writeMethodInfo != null && _readMethodInfo != null)
      {
        // Parameter order is type, read method, write method, matching indexes 1 to 3 in
        // ReadDictionaryPfsNode.
        PfsHelpFunctionCommon.PfsWriteKeyword(pfsHandle, "dictionary_pfs_node", _instance.GetType().AssemblyQualifiedName, _readMethodInfo.Name, _writeMethodInfo.Name);
      }
    }

    /// <summary>
    /// Determinate if the Pfs section is a DictionaryPfsNode.
    /// </summary>
    /// <param name="pfsHandle">Pfs section handle.</param>
    /// <returns>true or false.</returns>
    internal static bool IsDictionaryPfsSection(IntPtr pfsHandle)
    {
      string typeName = PfsHelpFunctionCommon.PfsReadParam(pfsHandle, "dictionary_pfs_node", 1, 1, string.Empty);
      // Any non-empty type name marks the section as a node.
      return !string.IsNullOrEmpty(typeName);
    }

    /// <summary>
    /// Read the dictionary pfs node from the Pfs section.
    /// </summary>
    /// <param name="pfsHandle">Pfs section handle.</param>
    /// <returns>DictionaryPfsNode</returns>
    internal static DictionaryPfsNode ReadDictionaryPfsNode(IntPtr pfsHandle)
    {
      string typeName = PfsHelpFunctionCommon.PfsReadParam(pfsHandle, "dictionary_pfs_node", 1, 1, string.Empty);
      string readMethod = PfsHelpFunctionCommon.PfsReadParam(pfsHandle, "dictionary_pfs_node", 1, 2, string.Empty);
      string writeMethod = PfsHelpFunctionCommon.PfsReadParam(pfsHandle, "dictionary_pfs_node", 1, 3, string.Empty);
      // Creates a fresh instance; the caller then fills it by calling ReadFromPfs with the same
      // section.
      return new DictionaryPfsNode(typeName, readMethod, writeMethod);
    }

    #endregion
  }
}
