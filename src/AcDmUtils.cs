/*
 * Exposes native AcDmUtil arrow helpers from acdb18.dll through P/Invoke, binding each by its
 * mangled C++ entry point so the exact overload is chosen. The public string functions marshal
 * names as wide strings. The ObjectId and ErrorStatus overloads stay private; managed wrappers
 * pass them the native pointer of an ObjectId or Database and turn the returned status into a bool
 * with an out ObjectId.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

class AcDmUtils
{
    #region DLLImports

    #region 箭头相关
    
    // 判断指定名字的对象是否修系统箭头
    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?isBuiltInArrow@AcDmUtil@@YA_NPEB_W@Z")]
    public static extern bool isBuiltInArrow(
        [MarshalAs(UnmanagedType.LPWStr)] string name);

	//获取箭头块定义的名字
    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?arrowName@AcDmUtil@@YAPEB_WPEB_W@Z")]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    public static extern string arrowName(
        [MarshalAs(UnmanagedType.LPWStr)] string name);

    //获取箭头全局名
    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?globalArrowName@AcDmUtil@@YAPEB_WPEB_W@Z")]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    public static extern string globalArrowName(
        [MarshalAs(UnmanagedType.LPWStr)] string name);

    //获取箭头全局名
    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?globalArrowName@AcDmUtil@@YAPEB_WVAcDbObjectId@@@Z")]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    static extern string globalArrowName(IntPtr pObjectId);

    /// <summary>
    /// Writes the native object id of the named arrow block in pDb into pObjectId; the int result
    /// is an Acad ErrorStatus.
    /// </summary>
    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?getArrowId@AcDmUtil@@YA?AW4ErrorStatus@Acad@@PEB_WAEAVAcDbObjectId@@PEAVAcDbDatabase@@@Z")]
    [return:MarshalAs(UnmanagedType.I4)]
    static extern int getArrowId(
        [MarshalAs(UnmanagedType.LPWStr)] string name, ref IntPtr pObjectId, IntPtr pDb);

    [DllImport("acdb18.dll",
            CallingConvention = CallingConvention.StdCall,
            EntryPoint = "?findArrowId@AcDmUtil@@YA?AW4ErrorStatus@Acad@@PEB_WAEAVAcDbObjectId@@PEAVAcDbDatabase@@@Z")]
    [return: MarshalAs(UnmanagedType.I4)]
    static extern int findArrowId(
        [MarshalAs(UnmanagedType.LPWStr)] string name, ref IntPtr pObjectId, IntPtr pDb);
    #endregion

    #endregion

    /// <summary>
    /// Passes the id's native pointer so the private AcDbObjectId overload resolves the arrow's
    /// global name.
    /// </summary>
    public static string globalArrowName(ObjectId id)
    {
        return globalArrowName(id.OldIdPtr);
    }
    
    public static bool findArrowId(string name, out ObjectId idBlock, Database Db)
    {
        // idBlock is set before the call so callers get ObjectId.Null whenever the lookup fails.
        idBlock = ObjectId.Null;
        IntPtr pObjectId = IntPtr.Zero;
        // Db is dereferenced directly, so a null Db throws here, whereas getArrowId passes a null
        // Database on as IntPtr.Zero.
        ErrorStatus es = (ErrorStatus)findArrowId(name, ref pObjectId, Db.UnmanagedObject);
        if (es != ErrorStatus.OK)
            return false;
        // Only an OK status leads to wrapping the raw pointer written by the native call.
        idBlock = new ObjectId(pObjectId);
        return true;
    }

    public static bool getArrowId(string name, out ObjectId idBlock, Database Db)
    {
        idBlock = ObjectId.Null;
        IntPtr pObjectId = IntPtr.Zero;
        ErrorStatus es = (ErrorStatus)getArrowId(name, ref pObjectId, Db == null ? IntPtr.Zero : Db.UnmanagedObject);
        if (es != ErrorStatus.OK)
            return false;
        idBlock = new ObjectId(pObjectId);
        return true;
    }
}
