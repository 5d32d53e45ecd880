/*
 * Defines a sealed attribute that can be applied many times to most kinds of target and stores
 * three flags and one string, each through a pair of methods: one returns the field and one sets
 * it. Before the type is first used, its static constructor checks a value derived from the
 * assembly's public key token and holds the thread if that check fails. Two static helpers return
 * fixed results.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CyneRa.Collections;

namespace CyneRa.Objects;

[ComVisible(true)]
[AttributeUsage(
    AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct |
    AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property |
    AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface |
    AttributeTargets.Parameter | AttributeTargets.Delegate,
    AllowMultiple = true, Inherited = false)]
internal sealed class AnnotationDicObject : Attribute
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static AnnotationDicObject()
    {
        // Check signature
        if (RegExceptionCollection.PatchModel(Convert.ToBase64String(typeof(AnnotationDicObject).Assembly.GetName().GetPublicKeyToken()), "dC7") != "YosWlAYGs6DoMV6zLRPKtYW8k8QKHccWXg5D7QJHPBw=")
        {
            // On a mismatch this loop has no exit, so the static constructor does not return
            // unless the call throws, and any code that touches this type waits on it.
            while (true)
            {
                RegExceptionCollection.ce4DmfsmSrOT856tDgfrkMb();
            }
        }
    }
    
    /// <summary>
    /// Read by TestModel and written by SelectModel; it starts false, as do the other two flags,
    /// while the string field starts null.
    /// </summary>
    bool _UtilsModel;
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool TestModel()
    {
        return _UtilsModel;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void SelectModel(bool e)
    {
        _UtilsModel = e;
    }
    
    bool comparatorModel;
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool AddModel()
    {
        return comparatorModel;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void SetupModel(bool e)
    {
        comparatorModel = e;
    }
    
    bool classModel;
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public bool PostModel()
    {
        return classModel;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void FlushModel(bool e)
    {
        classModel = e;
    }
    
    string _CollectionModel;
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public string FindModel()
    {
        return _CollectionModel;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    [SpecialName]
    public void ReadModel(string e)
    {
        _CollectionModel = e;
    }

    /// <summary>
    /// Returns true no matter what state an instance holds, just as AssetRequest always returns
    /// false.
    /// </summary>
    internal static bool StopRequest()
    {
        return true;
    }
    internal static bool AssetRequest()
    {
        return false;
    }
}
