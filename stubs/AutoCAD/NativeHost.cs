// Stand-in for AutoCAD's native entry points: the managed side of stubs/native/acadstub.c. The host registers these
// callbacks at start-up; the plug-in's P/Invokes of acad.exe and acdb18.dll reach them through Mono's dllmap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    internal static class NativeHost
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ColorsFn(IntPtr settings);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int EditMTextFn(IntPtr mtext, int useNewUI, int allowTabs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int NameToIntFn(IntPtr name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr NameToNameFn(IntPtr name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ArrowIdFn(IntPtr name, ref IntPtr id, IntPtr db);

        [DllImport("libacadstub.so")] static extern void acadstub_register(int slot, Delegate fn);

        static readonly List<Delegate> _keep = new List<Delegate>();
        static bool _done;

        /// <summary>Background colours: model space black, layouts white (0x00BBGGRR).</summary>
        internal const uint ModelBackground = 0x000000, LayoutBackground = 0xFFFFFF;

        internal static void Register()
        {
            if (_done) return;
            _done = true;
            try
            {
                // The colour callback always reports these two fixed backgrounds and writes
                // nothing else, whereas AutoCAD reports the display colours set in its options.
                Add(0, new ColorsFn(p => { Marshal.WriteInt32(p, 0, (int)ModelBackground); Marshal.WriteInt32(p, 4, (int)LayoutBackground); return 1; }));
                Add(1, new EditMTextFn(EditMText));
                Add(2, new NameToIntFn(n => Arrows.IsBuiltIn(Str(n)) ? 1 : 0));
                Add(3, new NameToNameFn(n => NativeString(Arrows.BlockName(Str(n)))));
                Add(4, new NameToNameFn(n => NativeString(Arrows.BlockName(Str(n)))));
                Add(5, new NameToNameFn(id => NativeString((new ObjectId(id).Obj as BlockTableRecord)?.Name ?? "")));
                Add(6, new ArrowIdFn((IntPtr n, ref IntPtr id, IntPtr db) => ArrowId(Str(n), ref id, db, true)));
                Add(7, new ArrowIdFn((IntPtr n, ref IntPtr id, IntPtr db) => ArrowId(Str(n), ref id, db, false)));
            }
            catch (DllNotFoundException e) { HostOutput.Write("; native stand-in not loaded: " + e.Message + "\n"); }
        }
        static void Add(int slot, Delegate d) { _keep.Add(d); acadstub_register(slot, d); }
        static string Str(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p);
        static IntPtr NativeString(string s) => Marshal.StringToCoTaskMemUni(s);

        /// <summary>In-place MText editing: the next input line is the new text (\P for a new paragraph).</summary>
        static int EditMText(IntPtr p, int useNewUI, int allowTabs)
        {
            if (!(DBObject.FromPtr(p) is MText mt)) return (int)ErrorStatus.InvalidInput;
            var line = HostInput.ReadLine();
            HostOutput.Write("Edit text in place: " + (line ?? "*cancel*") + "\n");
            if (line == null || line.Trim() == "*cancel*") return (int)ErrorStatus.OK;
            mt.Contents = line;
            return (int)ErrorStatus.OK;
        }

        static int ArrowId(string name, ref IntPtr id, IntPtr dbPtr, bool create)
        {
            var db = DBObject.FromPtrAny(dbPtr) as Database ?? Application.DocumentManager.MdiActiveDocument?.Database;
            if (db == null) return (int)ErrorStatus.NullObjectId;
            if (name == "") { id = IntPtr.Zero; return (int)ErrorStatus.OK; }
            var blocks = (BlockTable)db.BlockTableId.Obj;
            var btr = blocks.Find(Arrows.BlockName(name)) as BlockTableRecord;
            if (btr == null)
            {
                if (!create || !Arrows.IsBuiltIn(name)) return (int)ErrorStatus.KeyNotFound;
                btr = Arrows.Create(db, Arrows.BlockName(name));
            }
            id = btr.UnmanagedObject;
            return (int)ErrorStatus.OK;
        }
    }

    /// <summary>AutoCAD's predefined arrowhead blocks: unit size, tip at the origin, body along −X.</summary>
    internal static class Arrows
    {
        /// <summary>
        /// Only these four names and the empty name count as built in; AutoCAD predefines more
        /// arrowheads, such as _ArchTick, _Oblique and _Small, whose names here get KeyNotFound
        /// from ArrowId.
        /// </summary>
        static readonly string[] Names = { "_None", "_Open", "_Open90", "_Dot" }; // the ones the plug-in's arrowheads name
        internal static bool IsBuiltIn(string name) => name == "" || Names.Any(n => string.Equals(n, BlockName(name), StringComparison.OrdinalIgnoreCase));
        internal static string BlockName(string name) => name == "" ? "" : (name.StartsWith("_") ? name : "_" + name);
        internal static BlockTableRecord Create(Database db, string name)
        {
            var btr = new BlockTableRecord { Name = Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name };
            ((SymbolTable)db.BlockTableId.Obj).Add(btr);
            Point3d P(double x, double y) => new Point3d(x, y, 0);
            switch (btr.Name.ToUpperInvariant())
            {
                case "_OPEN": btr.AppendEntity(new Line(P(-1, 1.0 / 6), P(0, 0))); btr.AppendEntity(new Line(P(0, 0), P(-1, -1.0 / 6))); break;
                case "_OPEN90": btr.AppendEntity(new Line(P(-0.5, 0.5), P(0, 0))); btr.AppendEntity(new Line(P(0, 0), P(-0.5, -0.5))); break;
                case "_DOT": btr.AppendEntity(new Circle(Point3d.Origin, Vector3d.ZAxis, 0.25)); break;
            }
            return btr;
        }
    }
}
