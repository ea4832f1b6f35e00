/*
 * Holds the state shared by every style kind: identity, flags, group membership, name, layer and
 * color. It tracks edits by hashing its own XML form. Clone creates an editable copy of the
 * non-predefined type and copies fields through CopyFrom, and ApplyChanges commits that copy. A
 * committed copy gets a new Id when its content hash no longer matches the hash recorded when it
 * was loaded or applied. Names come from the owning group first, then the stored name, then the
 * name in the drawing, then a localized class name, and a numeric "(n)" suffix separates variants
 * of one base name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using Telrarex.Entities;
using Telrarex.UI;
using Telrarex.Properties;
using Autodesk.AutoCAD.Runtime;
using System.Reflection;
using System.Runtime.Serialization;
using System.Drawing.Design;
using Exception = System.Exception;

namespace Telrarex.Styles
{
    [Serializable]
    public class Style : ICommonStyle
    {
        #region Attributes

        /// <summary>
        /// Predefined styles take this Id from their PredefinedStyleAttribute in the constructor.
        /// Other styles start with an empty Guid until Id is set.
        /// </summary>
        private Guid _id;

        /// <summary>
        /// Marked NonSerialized, so CopyFrom skips it (it enumerates serializable fields only), and
        /// a copy keeps the flags set by its own constructor.
        /// </summary>
        [NonSerialized]
        private StyleFlags _flags;

        /// <summary>
        /// Cached by EntityType on first read.
        /// </summary>
        private Type _entityType;
        private StyleGroup _group;

        /// <summary>
        /// Holds the default choice only while no group is attached; SetGroup passes a true value
        /// on to the group.
        /// </summary>
        [NonSerialized]
        private bool _isDefault;

        /// <summary>
        /// Baseline for IsChanged. It is computed lazily on the first read of InitialHash unless
        /// SetInitialHash or a clone sets it earlier.
        /// </summary>
        private string _initialHash;
        private string _name;
        private string _nameInDrawing;

        /// <summary>
        /// Defaults to the color method ByLayer.
        /// </summary>
        private Autodesk.AutoCAD.Colors.Color _color =
            Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
        private string _layerName = "*Current*";

        #endregion Attributes

        #region Properties

        [ReadOnly(true)]
        [SibDisplayName("Id"),
        SibCategory("Global")]
        public Guid Id {
            // The Id setter ignores writes on predefined styles, so their attribute-given Id
            // cannot change.
            get {
                return _id;
            }
            set {
                if (!IsPredefined) {
                    SetId(value);
                }
            }
        }

        /// <summary>
        /// Имя стиля.
        /// </summary>
        [SibDisplayName("Name"), SibCategory("Global")]
        public string Name {
            // The group's stored name wins over the local copy, and it is written back into _name.
            // An editable copy skips this step so that a rename in progress is shown. Without a
            // group or a stored name, the fallback order is _name, then _nameInDrawing (copied
            // into _name), then DefaultName.
            get {
                IStyleGroup group = DefaultGroup;
                if (!IsEditableCopy && group != null) {
                    string groupName = group.GetStyleName(Id);
                    if (groupName != null) {
                        if (_name != groupName) {
                            _name = groupName;
                        }
                        return groupName;
                    }
                }
                if (string.IsNullOrEmpty(_name)) {
                    if (string.IsNullOrEmpty(_nameInDrawing)) {
                        return DefaultName;
                    } else {
                        _name = _nameInDrawing;
                    }
                }
                return _name;
            }
            // With a group, the new name is kept only if it differs from the group's entry and the
            // group reports it unused; otherwise the write is dropped silently. A committed style
            // also updates the group's entry right away, while an editable copy waits for
            // ApplyChanges.
            set {
                if (IsPredefined)
                    return;

                if (_group != null) {
                    string groupName = _group.GetStyleName(Id);
                    if (groupName != value && _group.IsUnusedName(value)) {
                        _name = value;
                        if (!IsEditableCopy && _group.ContainsKey(Id)) {
                            _group.ResetStyleName(Id, value);
                        }
                    }
                } else {
                    _name = value;
                }
            }
        }

        [SibCategory("Overridable"),
        SibDisplayName("LayerName"),
        TypeConverter(typeof(LayerNameConverter))]
        public string LayerName {
            get { return _layerName; }
            set { _layerName = value; }
        }

        [Browsable(false)]
        public string BaseName {
            // An empty name, a predefined style, or a name equal to PredefinedName gives the plain
            // localized class name. Otherwise the "(n)" suffix is stripped: "Leader (2)" gives
            // "Leader ", with its trailing space kept.
            get {
                if (string.IsNullOrEmpty(_name) ||
                    IsPredefined ||
                    _name == PredefinedName)
                {
                    return GetLocalizedClassName(StyleGroupType);
                }

                string baseName;
                GetNameSuffix(_name, out baseName);
                return baseName;
            }
        }

        internal string DefaultName {
            get {
                string name = GetLocalizedClassName(StyleGroupType);
                if (IsPredefined) {
                    name += " [" + Resources.Predefined + "]";
                }
                return name;
            }
        }

        /// <summary>
        /// Unlike DefaultName, this always adds the predefined marker, so BaseName can recognise a
        /// stored name that came from a predefined style.
        /// </summary>
        internal string PredefinedName {
            get {
                string name = GetLocalizedClassName(StyleGroupType);
                name += " [" + Resources.Predefined + "]";
                return name;
            }
        }

        [SibCategory("Global"),
        SibDisplayName("NameInDrawing")]
        public string NameInDrawing {
            // Falls back to the resolved Name when no drawing name is stored.
            get {
                if (string.IsNullOrEmpty(_nameInDrawing))
                    return Name;
                
                return _nameInDrawing;
            }
            set {
                if (!IsPredefined)
                    _nameInDrawing = value;
            }
        }

        [Browsable(false)]
        public Type EntityType {
            // Derived from the style class name through GetEntityType and cached after the first
            // lookup.
            get {
                if (_entityType == null) {
                    _entityType = GetEntityType();
                }
                return _entityType;
            }
        }

        [XmlIgnore, 
        Browsable(false)]
        public StyleFlags Flags {
            get { return _flags; }
            internal set { _flags = value; }
        }

        [SibCategory("Global"), 
        TypeConverter(typeof(YesNoConverter)), 
        SibDisplayName("IsPredefined")]
        public bool IsPredefined {
            get { return (_flags & StyleFlags.Predefined) != 0; }
        }

        [ReadOnly(true), 
        TypeConverter(typeof(YesNoConverter)), 
        SibDisplayName("FromUserProfile"), 
        XmlIgnore, 
        SibCategory("Global")]
        public bool FromUserProfile {
            get {
                return (_flags & StyleFlags.UserProfile) != 0;
            }
            // This flag, and FromDrawing, New and EditableCopy, cannot be changed on a predefined
            // style.
            internal set {
                if (IsPredefined)
                    return;

                if (value) {
                    _flags |= StyleFlags.UserProfile;
                } else {
                    _flags &= ~StyleFlags.UserProfile;
                }
            }
        }

        [XmlIgnore, 
        Browsable(false)]
        public bool FromDrawing {
            get {
                return (_flags & StyleFlags.Drawing) != 0;
            }
            internal set {
                if (IsPredefined)
                    return;

                if (value) {
                    _flags |= StyleFlags.Drawing;
                } else {
                    _flags &= ~StyleFlags.Drawing;
                }
            }
        }

        internal bool FromCurrentDrawing {
            // True only when the active document's database holds a style with this Id. It is
            // false when no document is active.
            get {
                Autodesk.AutoCAD.ApplicationServices.Document doc = 
                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return false;

                Style style = StyleDBManager.Instance.GetStyle(doc.Database, Id);
                if (style != null) {
                    return true;
                }
                return false;
            }
        }

        internal bool FromOpenDrawing {
            // Checks every open document and stops at the first database that holds this Id.
            get {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in
                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                {
                    Style style = StyleDBManager.Instance.GetStyle(doc.Database, Id);
                    if (style != null) {
                        return true;
                    }
                }
                return false;
            }
        }

        internal bool IsEditableCopy {
            get {
                return (_flags & StyleFlags.EditableCopy) != 0;
            }
            set {
                if (IsPredefined)
                    return;

                if (value) {
                    _flags |= StyleFlags.EditableCopy;
                } else {
                    _flags &= ~StyleFlags.EditableCopy;
                }
            }
        }

        internal bool IsObsolete {
            get { return (_flags & StyleFlags.Obsolete) != 0; }
            // Writes are ignored for predefined and user-profile styles, so only drawing styles
            // can be marked obsolete.
            set {
                if (IsPredefined || FromUserProfile)
                    return;

                if (value) {
                    _flags |= StyleFlags.Obsolete;
                } else {
                    _flags &= ~StyleFlags.Obsolete;
                }
            }
        }

        [Browsable(false)]
        public IStyleGroup Group {
            get { return _group; }
        }

        internal IStyleGroup DefaultGroup {
            // Without its own group, borrows the group of the style in StyleManager.Default that
            // has the same Id, and gives null if there is none.
            get {
                if (_group != null)
                    return _group;

                Style defaultStyle = StyleManager.Default[Id];
                if (defaultStyle != null)
                    return defaultStyle.Group;
                return null;
            }
        }

        [Browsable(false)]
        public Type StyleGroupType {
            get {
                // A predefined style is an instance of a subclass of the real style type, so the
                // base type is used as the group type.
                return IsPredefined ? GetType().BaseType : GetType();
            }
        }

        [TypeConverter(typeof(YesNoConverter)),
        SibCategory("Global"),
        SibDisplayName("IsDefault")]
        public bool IsDefault {
            // When the group has no default style, a predefined style counts as the default.
            // Without a group, the locally stored flag is returned.
            get {
                if (_group != null) {
                    Style defaultStyle = _group.DefaultStyle;
                    if (defaultStyle == null) {
                        return IsPredefined;
                    }

                    return defaultStyle.Id == Id;
                }
                return _isDefault;
            }
            // Setting false clears the group's default only when this style is the one recorded,
            // so it cannot unset another style's default.
            set {
                if (_group != null) {
                    if (value == true) {
                        _group.DefaultStyle = this;
                    } else if (_group.DefaultStyle != null && _group.DefaultStyle.Id == Id) {
                        _group.DefaultStyle = null;
                    }
                } else {
                    _isDefault = value;
                }
            }
        }

        [Browsable(false)]
        public string StyleSource {
            get {
                // Predefined takes precedence over user profile, and anything else is reported as
                // coming from a drawing.
                if (IsPredefined) {
                    return Resources.PredefinedStr;
                }
                if (FromUserProfile) {
                    return Resources.UserProfileStr;
                }
                return Resources.DrawingStr;
            }
        }

        [SibCategory("Overridable"),
        SibDisplayName("Color"),
        TypeConverter(typeof(ColorConverter)),
        Editor(typeof(ColorEditor), typeof(UITypeEditor))]
        public Autodesk.AutoCAD.Colors.Color Color {
            get { return _color; }
            set { _color = value; }
        }

        [Browsable(false)]
        public string InitialHash {
            get {
                if (_initialHash == null) {
                    _initialHash = GetHashString();
                }
                return _initialHash;
            }
        }

        [Browsable(false)]
        public string Hash {
            get {
                // Re-serializes and re-hashes on every read, so this costs a full serialization
                // each time.
                return GetHashString();
            }
        }

        [Browsable(false)]
        public string ContentHash {
            get {
                // Leaves out Id, name, hash and default state, so two styles with the same
                // settings but different identities give equal values.
                return GetHashString(StyleSerializationFlags.WithoutStyleId |
                                      StyleSerializationFlags.WithoutName |
                                      StyleSerializationFlags.WithoutHash |
                                      StyleSerializationFlags.WithoutIsDefault);
            }
        }

        [Browsable(false)]
        public bool IsChanged {
            get {
                return Hash != InitialHash;
            }
        }

        internal bool IsNameChanged {
            get {
                // Only an editable copy attached to a group can report a pending rename, by
                // comparing its name with the group's entry for the same Id.
                if (IsEditableCopy && _group != null) {
                    string newName = Name;
                    string groupName = _group.GetStyleName(Id);
                    if (newName != groupName)
                        return true;
                }
                return false;
            }
        }

        internal bool IsDefaultChanged {
            get {
                // Compares against the committed style with this Id in the group. False when the
                // group has no such style.
                if (IsEditableCopy && _group != null) {
                    bool isDefault = IsDefault;
                    Style groupStyle = _group.Get(Id);
                    if (groupStyle != null && groupStyle.IsDefault != isDefault) {
                        return true;
                    }
                }
                return false;
            }
        }

        [Browsable(false), XmlIgnore]
        public bool IsNew {
            get { return (_flags & StyleFlags.New) != 0; }
            internal set {
                if (IsPredefined)
                    return;

                if (value) {
                    _flags |= StyleFlags.New;
                } else {
                    _flags &= ~StyleFlags.New;
                }
            }
        }

        [Browsable(false),
        XmlIgnore]
        public bool HasUniqueName {
            get {
                // A style outside any group is treated as unique.
                return _group == null || _group.HasUniqueName(this);
            }
        }

        #endregion

        public Style()
        {
            // Inherit is false, so only a PredefinedStyleAttribute declared directly on the
            // concrete type marks it predefined; otherwise the style is flagged as coming from a
            // drawing.
            var styleType = GetType();
            if (styleType.IsDefined(typeof(PredefinedStyleAttribute), false)) {
                _flags = StyleFlags.Predefined;
                object[] attributes = styleType.GetCustomAttributes(typeof(PredefinedStyleAttribute), false);
                PredefinedStyleAttribute pAttr = (PredefinedStyleAttribute)attributes[0];
                this._id = pAttr.Id;
            } else {
                _flags = StyleFlags.Drawing;
            }
        }

        public virtual Style Clone() {
            return Clone(true);
        }

        /// <summary>
        /// The copy is built from the non-predefined type, so it is always editable. With newId it
        /// gets a fresh Guid and the New flag. A predefined source passes on its InitialHash, so
        /// edits to the copy show as IsChanged against the predefined content.
        /// </summary>
        internal virtual Style Clone(bool newId) {
            Type type = IsPredefined ? GetType().BaseType : GetType();
            var style = (Style)(Activator.CreateInstance(type));

            style.CopyFrom(this);
            if (newId) {
                style.Id = Guid.NewGuid();
                style.IsNew = true;
            }
            if (IsPredefined) {
                style._initialHash = InitialHash;
            }
            return style;
        }

        /// <summary>
        /// The Id is replaced before the flags are copied, because once a Predefined bit is copied
        /// the Id setter would ignore the new Guid.
        /// </summary>
        internal virtual Style Clone(bool newId, bool copyFlags) {
            Type type = IsPredefined ? GetType().BaseType : GetType();
            var style = (Style)(Activator.CreateInstance(type));

            style.CopyFrom(this);
            if (newId) {
                style.Id = Guid.NewGuid();
                style.IsNew = true;
            }
            if (copyFlags) {
                style.Flags = Flags;
            }
            if (IsPredefined) {
                style._initialHash = InitialHash;
            }
            return style;
        }

        /// <summary>
        /// Copies each serializable field, including Id, name, group and initial hash, whose
        /// declaring type is the destination's type or one of its bases, so fields that exist only
        /// on a more derived source are skipped. An exception partway through ends the copy with no
        /// error, and the remaining fields keep their old values.
        /// </summary>
        public virtual void CopyFrom(Style src) {
            if (IsPredefined) {
                throw new Exception("Predefined style could not be changed");
            }

            try {
                Type srcType = src.GetType();
                Type dstType = GetType();
                MemberInfo[] mi = FormatterServices.GetSerializableMembers(srcType);
                foreach (MemberInfo info in mi) {
                    var fi = (FieldInfo)info;
                    if (fi.DeclaringType.IsAssignableFrom(dstType)) {
                        object value = fi.GetValue(src);
                        fi.SetValue(this, value);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Must run on an editable copy when it is committed. A new style records its current hash
        /// as the baseline, pushes its name to the group, fixes its drawing name and drops the New
        /// flag. An existing style that changed gets a fresh Id and a new baseline.
        /// </summary>
        public void ApplyChanges() {
            IsEditableCopy = false;

            if (IsNew) {
                SetInitialHash(Hash);
                ResetName();
                if (_nameInDrawing == null) {
                    _nameInDrawing = NameInDrawing;
                }
                IsNew = false;
                return;
            }
            if (IsChanged) {
                // Generate a new ID!
                Id = Guid.NewGuid();
                // Reset the initial properties
                SetInitialHash(Hash);
            }
        }

        /// <summary>
        /// An empty NewLineChars and no XML declaration give a compact, stable string, which
        /// GetHashBytes relies on for repeatable hashes. Returns null if no writer could be
        /// created.
        /// </summary>
        public string Serialize(StyleSerializationFlags flags) {
            var serializer = new StyleSerializer();

            using (StringWriter s = new StringWriter()) {
                var settings = new XmlWriterSettings();
                settings.NewLineChars = "";
                settings.OmitXmlDeclaration = true;
                using (XmlWriter writer = XmlWriter.Create(s, settings)) {
                    if (writer == null) {
                        return null;
                    }
                    serializer.Serialize(writer, this, flags);
                    return s.ToString();
                }
            }
        }

        public static Style Deserialize(string str) {
            var serializer = new StyleSerializer();

            using (StringReader s = new StringReader(str)) {
                using (XmlReader reader = XmlReader.Create(s)) {
                    if (reader == null) {
                        return null;
                    }
                    return (Style)serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Uses the SibClassNameAttribute declared directly on the type, falling back to the bare
        /// type name.
        /// </summary>
        public static string GetLocalizedClassName(Type styleType) {
            object[] attributes = styleType.GetCustomAttributes(typeof(SibClassNameAttribute), false);
            if (attributes.Length == 0) {
                return styleType.Name;
            }
            SibClassNameAttribute attr = (SibClassNameAttribute)attributes[0];
            return attr.DisplayName;
        }

        public virtual byte[] GetHashBytes() {
            return GetHashBytes(StyleSerializationFlags.ForHash);
        }

        /// <summary>
        /// Hashes the UTF-8 form of the serialized XML with SHA-1, feeding it in InputBlockSize
        /// chunks and finishing with TransformFinalBlock. For 10 bytes and a block size of 4,
        /// offsets 0 and 4 go to TransformBlock, and offset 8 with its 2 bytes goes to
        /// TransformFinalBlock.
        /// </summary>
        public virtual byte[] GetHashBytes(StyleSerializationFlags flags) {
            using (var sha1 = System.Security.Cryptography.SHA1.Create()) {
                sha1.Initialize();
                byte[] input = StyleToBytes(flags);
                byte[] output = new byte[sha1.OutputBlockSize];
                int blockSize = sha1.InputBlockSize;
                List<byte> total = new List<byte>();

                for (int i = 0; i < input.Length; ) {
                    int l = Math.Min(blockSize, input.Length - i);
                    if (i + blockSize < input.Length) {
                        int n = sha1.TransformBlock(input, i, l, output, 0);
                        for (int j = 0; j < n; j++) {
                            total.Add(output[j]);
                        }
                    } else {
                        sha1.TransformFinalBlock(input, i, l);
                        total.AddRange(output);
                        break;
                    }
                    i += blockSize;
                }

                return sha1.Hash;
            }
        }

        public string GetHashString(StyleSerializationFlags flags) {
            byte[] bytes = GetHashBytes(flags);
            return GetBytesString(bytes);
        }

        public string GetHashString() {
            byte[] bytes = GetHashBytes();
            return GetBytesString(bytes);
        }

        protected byte[] StyleToBytes(StyleSerializationFlags flags) {
            string str = Serialize(flags);
            return TextToBytes(str);
        }

        protected static byte[] TextToBytes(string text) {
            if (text == null) {
                text = "";
            }
            var enc = new UTF8Encoding();
            int count = enc.GetByteCount(text);
            var bytes = new byte[count];
            enc.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, padding 0x0A to "0A". A 20-byte SHA-1
        /// result becomes 40 characters, and null or empty input gives "".
        /// </summary>
        protected static string GetBytesString(byte[] bytes) {
            if (bytes == null || bytes.Length == 0)
                return "";

            var sb = new StringBuilder();
            foreach (byte b in bytes) {
                string s = b.ToString("X");
                if (s.Length == 1)
                    sb.Append('0');
                sb.Append(s);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds "Name:f&lt;Base1&lt;Base2…" by walking up to Style, where f is 0 for predefined,
        /// 1 for user profile and 2 otherwise. A plain Style gives "".
        /// </summary>
        internal string GetHierarchy() {
            Type t = IsPredefined ? GetType().BaseType : GetType();
            if (t == typeof(Style)) {
                return "";
            }

            string name = GetLocalizedClassName(t);
            int f = IsPredefined ? 0 : (FromUserProfile ? 1 : 2);
            string res = name + ':' + f.ToString();

            while (true) {
                t = t.BaseType;
                if (t == typeof(Style)) {
                    return res;
                }

                name = GetLocalizedClassName(t);
                res += '<' + name;
            }
        }

        /// <summary>
        /// Drops the last five characters of the group type name and looks for that name in
        /// Telrarex.Entities in the same assembly. So "LevelMarkStyle" maps to
        /// Telrarex.Entities.LevelMark, and null comes back when no such type exists.
        /// </summary>
        private Type GetEntityType() {
            Type groupType = StyleGroupType;
            string name = groupType.Name;
            string s = name.Substring(0, name.Length - "Style".Length);

            return groupType.Assembly.GetType("Telrarex.Entities." + s);
        }

        internal static int GetNameSuffix(string name) {
            string baseName;
            return GetNameSuffix(name, out baseName);
        }

        /// <summary>
        /// Reads a trailing integer in parentheses after the last '('. "A(b)(3)" gives 3 with base
        /// "A(b)", while "A(x)" or "A" give 0 and the whole trimmed name as base. Any exception
        /// also gives 0.
        /// </summary>
        internal static int GetNameSuffix(string name, out string baseName) {
            baseName = name;
            try {
                if (string.IsNullOrEmpty(name))
                    return 0;

                name = name.Trim();
                baseName = name;
                string[] parts = name.Split('(');
                if (parts.Length == 1)
                    return 0;

                string last = parts[parts.Length - 1];
                if (last.Length == 0 || !last.EndsWith(")"))
                    return 0;

                string sValue = last.Substring(0, last.Length - 1);
                int value;
                if (int.TryParse(sValue, out value)) {
                    baseName = name.Substring(0, name.Length - last.Length - 1);
                    return value;
                }

                return 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// The group is assigned first so that IsDefault = true goes to the group instead of the
        /// local flag.
        /// </summary>
        internal void SetGroup(StyleGroup group) {
            _group = group;
            if (_isDefault && _group != null) {
                IsDefault = true;
            }
        }

        internal void SetInitialHash(string hash) {
            _initialHash = hash;
        }

        /// <summary>
        /// If the group has no name for this Id, a taken name is replaced by an unused variant of
        /// BaseName, and a free one is fixed into _name. If the group has a name, a free local name
        /// is kept; otherwise the group's name is used. When this renaming alone makes the style
        /// look changed, the baseline is moved so it does not.
        /// </summary>
        internal void ForceUniqueName(StyleGroup group) {
            bool changed = IsChanged;

            string groupName = group.GetStyleName(Id);
            if (groupName == null) {
                if (!group.IsUnusedName(Name)) {
                    _name = group.GetUnusedName(BaseName);
                } else {
                    _name = Name;
                }
            } else {
                if (_name != null) {
                    if (group.IsUnusedName(_name)) {
                        return;
                    }
                    _name = groupName;
                } else {
                    _name = groupName;
                }
            }

            if (IsChanged && !changed) {
                _initialHash = Hash;
            }
        }

        internal bool ResetName() {
            // Short-circuits so that ResetStyleName runs only with a name, a group and a name
            // unique for this Id, and returns that call's result.
            return _name != null && _group != null && 
                _group.IsUniqueName(Id, _name) && _group.ResetStyleName(Id, _name);
        }

        /// <summary>
        /// Выставляет Id объекту
        /// </summary>
        /// <param name="id">Идентификационный номер</param>
        protected virtual void SetId(Guid id) {
            _id = id;
        }

        public override string ToString() {
            return base.ToString() +
                "; Id = " + Id.ToString();
        }
    }
}
