using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AGI = Autodesk.AutoCAD.GraphicsInterface;
using AGS = Autodesk.AutoCAD.Geometry;
using Telrarex.Common;
using Telrarex.Entities;
using System.ComponentModel;

namespace Telrarex.Styles
{
  /// <summary>
  /// Utils to work with styles.
  /// </summary>
  internal static class StyleUtils
  {
    /// <summary>
    /// The result is one above the highest suffix that Style.GetNameSuffix returns for styles of
    /// the same entity type with this base name. For example, a highest suffix of 2 gives
    /// "Base(3)". The bare base name is returned only when that highest suffix is 0, baseStyle is
    /// predefined and every matching style is predefined.
    /// </summary>
    public static string GetNextNameWithSuffix(Style baseStyle)
    {
      Type type = baseStyle.EntityType;
      int num = 0;
      string baseName = baseStyle.BaseName;
      bool isPredefined = baseStyle.IsPredefined;
      foreach (Style style in StyleManager.Default.GetStyles(type))
      {
        string str;
        int nameSuffix = Style.GetNameSuffix(style.Name, out str);
        if (str == baseName)
        {
          if (nameSuffix > num)
            num = nameSuffix;
          if (isPredefined && !style.IsPredefined)
            isPredefined = false;
        }
      }
      if (++num == 1 && isPredefined)
        return baseName;
      return baseName + '(' + num.ToString() + ')';
    }
  };

  /// <summary>
  /// Manages complex objects styles.
  /// </summary>
  [Serializable]
  internal class StyleManager : IEnumerable<Style>
  {
    private static readonly Style s_emptyStyle = new Style();
    /// <summary>
    /// Static field initializers run before the static constructor body, so Default is already set
    /// when the constructor adds styles to it.
    /// </summary>
    private static StyleManager s_manager = new StyleManager();
    private static bool s_userProfileLoaded = false;

    public static Style EmptyStyle
    { get { return s_emptyStyle; } }

    public static StyleManager Default
    { get { return s_manager; } }

    // Indicates, whether system-from-user-profile styles are loaded (and initialized)
    internal static bool IsUserProfileLoaded
    { get { return s_userProfileLoaded; } }

    // Scan about all predefined styles and add them to the common table
    static StyleManager()
    {
      // A throw anywhere, including in a style's constructor or from a duplicate id, ends the
      // scan. The remaining predefined styles are then skipped and the user profile is not loaded,
      // and nothing reports it.
      try
      {
        Assembly asm = Assembly.GetExecutingAssembly();
        Type[] types = asm.GetTypes();
        foreach (Type type in types)
        {
          // The attribute must be declared on the type itself; one inherited from a base class
          // does not count. Activator needs a public parameterless constructor.
          if (typeof(Style).IsAssignableFrom(type) &&
            type.IsDefined(typeof(PredefinedStyleAttribute), false))
          {
            Style style = (Style)Activator.CreateInstance(type);
            Default.Add(style);
          }
        }
        // Predefined styles are registered first, so the profile loads into a table that already
        // holds them.
        s_userProfileLoaded = LoadFromUserProfile();
      }
      catch (Exception) {}
    }

    private static bool LoadFromUserProfile()
    {
      try
      {
        return UserProfile.Default.LoadByCurrentPath(Default);
      }
      catch (Exception)
      { return false; }
    }

    /// <summary>
    /// Gets global Id for predefined style by its type
    /// </summary>
    public static Guid PredefinedStyleId(Type predefinedStyleType)
    {
      if (typeof(Style).IsAssignableFrom(predefinedStyleType))
      {
        object[] atts =
          predefinedStyleType.GetCustomAttributes(typeof(PredefinedStyleAttribute), false);
        if (atts.Length > 0)
        {
          PredefinedStyleAttribute att = (PredefinedStyleAttribute)atts[0];
          return att.Id;
        }
      }
      return Guid.Empty;
    }

    /// <summary>
    /// Returns a predefined style by entity type associated with it.
    /// </summary>
    public static Style GetPredefinedStyle(Type entityType)
    {
      try
      {
        // we could not use a generic approach here, because predefined styles
        // could be overwritten by user's styles from the user profile.
        Style style = null;
        Type aType = entityType;
        // Lookup follows a naming rule in the entity's assembly: entity WeldJoint maps to
        // Telrarex.Styles.PredefinedWeldJointStyle. The id is then resolved through the common
        // table, so the instance stored there is returned, not a new one.
        string predefinedStyleTypeName = "Telrarex.Styles.Predefined" + aType.Name + "Style";
        Type predefinedStyleType = aType.Assembly.GetType(predefinedStyleTypeName);
        if (predefinedStyleType != null)
        {
          Guid id = PredefinedStyleId(predefinedStyleType);
          if (id != Guid.Empty)
          {
            style = StyleManager.Default[id];
            if (style != null)
              return style;
          }
        }
        // This method never returns null; a missing style gives EmptyStyle.
        return EmptyStyle;
      }
      catch (Exception)
      { return EmptyStyle; }
    }

    /// <summary>
    /// Gets global Id for predefined style by entity type
    /// </summary>
    public static Guid GetPredefinedStyleId(Type entityType)
    {
      try
      {
        Type aType = entityType;
        string predefinedStyleTypeName = "Telrarex.Styles.Predefined" + aType.Name + "Style";
        Type predefinedStyleType = aType.Assembly.GetType(predefinedStyleTypeName);
        if (predefinedStyleType != null)
        {
          return PredefinedStyleId(predefinedStyleType);
        }
        return Guid.Empty;
      }
      catch (Exception)
      { return Guid.Empty; }
    }

    /// <summary>
    /// Returns a default (current) style by entity type associated with it.
    /// </summary>
    /// <param name="entityType"></param>
    /// <returns></returns>
    public static Style GetDefaultStyle(Type entityType)
    {
      try
      {
        IStyleGroup group = Default.GetStyleGroup(entityType);
        if (group != null)
          return group.DefaultStyle;
        return EmptyStyle;
      }
      catch (Exception)
      { return EmptyStyle; }
    }

    /// <summary>
    /// Returns a style type by entity type associated with it.
    /// </summary>
    public static Type GetStyleType(Type entityType)
    {
      try
      {
        Type aType = entityType;
        string styleTypeName = "Telrarex.Styles." + aType.Name + "Style";
        Type styleType = aType.Assembly.GetType(styleTypeName);
        if (styleType != null)
          return styleType;
      }
      catch (Exception)
      { }
      return typeof(Style);
    }

    /// <summary>
    /// Returns an entity type by style type associated with it.
    /// </summary>
    public static Type GetEntityType(Type styleType)
    {
      try
      {
        string styleTypeName = styleType.Name;
        if (styleTypeName.EndsWith("Style"))
        {
          // "Style" is stripped first and then "Predefined", so PredefinedWeldJointStyle maps to
          // WeldJoint and then to Telrarex.Entities.WeldJoint.
          styleTypeName = styleTypeName.Substring(0, styleTypeName.Length - "Style".Length);

          if (styleTypeName.StartsWith("Predefined"))
            styleTypeName = styleTypeName.Substring("Predefined".Length);

          string entityTypeName = "Telrarex.Entities." + styleTypeName;

          Type entityType = styleType.Assembly.GetType(entityTypeName);
          if (entityType != null)
            return entityType;
        }
      }
      catch (Exception)
      { }
      return null;
    }

    #region Default Styles
    /// <summary>
    /// These casts assume a style group exists for the entity. Otherwise GetDefaultStyle returns
    /// EmptyStyle, a plain Style, and the cast throws.
    /// </summary>
    [Category("Style")]
    internal static AllocationRangeStyle AllocationRange
    { get { return (AllocationRangeStyle)GetDefaultStyle(typeof(Telrarex.Entities.AllocationRange)); } }

    [Category("Style")]
    internal static EndMarkerStyle EndMarker
    { get { return (EndMarkerStyle)GetDefaultStyle(typeof(Telrarex.Entities.EndMarker)); } }

    [Category("Style")]
    internal static BreakingStyle Breaking
    { get { return (BreakingStyle)GetDefaultStyle(typeof(Telrarex.Entities.Breaking)); } }

    [Category("Style")]
    internal static SeparateAxisStyle SeparateAxis
    { get { return (SeparateAxisStyle)GetDefaultStyle(typeof(Telrarex.Entities.SeparateAxis)); } }

    [Category("Style")]
    internal static LevelMarkOnPlanStyle LevelMarkOnPlan
    { get { return (LevelMarkOnPlanStyle)GetDefaultStyle(typeof(Telrarex.Entities.LevelMarkOnPlan)); } }

    [Category("Style")]
    internal static OrthogonalGridPlanStyle OrthogonalGridPlan
    { get { return (OrthogonalGridPlanStyle)GetDefaultStyle(typeof(Telrarex.Entities.OrthogonalGridPlan)); } }

    [Category("Style")]
    internal static BoundingFormStyle BoundingForm
    { get { return (BoundingFormStyle)GetDefaultStyle(typeof(Telrarex.Entities.BoundingForm)); } }

    [Category("Style")]
    internal static WeldJointStyle WeldJoint
    { get { return (WeldJointStyle)GetDefaultStyle(typeof(Telrarex.Entities.WeldJoint)); } }

    [Category("Style")]
    internal static PositionalLeaderStyle PositionalLeader
    { get { return (PositionalLeaderStyle)GetDefaultStyle(typeof(Telrarex.Entities.PositionalLeader)); } }

    [Category("Style")]
    internal static DipKeyStyle DipKey
    { get { return (DipKeyStyle)GetDefaultStyle(typeof(Telrarex.Entities.DipKey)); } }

    [Category("Style")]
    internal static RevisionMarkStyle RevisionMark
    { get { return (RevisionMarkStyle)GetDefaultStyle(typeof(Telrarex.Entities.RevisionMark)); } }

    [Category("Style")]
    internal static StageLeaderStyle StageLeader
    { get { return (StageLeaderStyle)GetDefaultStyle(typeof(Telrarex.Entities.StageLeader)); } }

    [Category("Style")]
    internal static HoleFillingStyle HoleFilling
    { get { return (HoleFillingStyle)GetDefaultStyle(typeof(Telrarex.Entities.HoleFilling)); } }

    #endregion

    #region Styles Table

    /// <summary>
    /// Holds one typed table per database, compared by reference. The common table below has a null
    /// database and holds every known style.
    /// </summary>
    private Dictionary<Database, TypedStyleTable> m_databaseMap =
      new Dictionary<Database, TypedStyleTable>();

    private TypedStyleTable m_common;

    private StyleRefTable m_refTable = new StyleRefTable();

    /// <summary>
    /// Gets a style from the common table by its id.
    /// </summary>
    public Style this[Guid id]
    { get { return m_common.Get(id); } }

    public StyleRefTable RefTable
    { get { return m_refTable; } }

    /// <summary>
    /// Creates a completely empty style manager.
    /// </summary>
    public StyleManager()
    {
      m_common = new TypedStyleTable(this, null);
    }

    /// <summary>
    /// Removes all styles.
    /// </summary>
    public void Clear()
    {
      m_common.Clear();
      m_databaseMap.Clear();
    }

    /// <summary>
    /// Removes all non-predefined styles.
    /// </summary>
    public void ClearNonPredefined()
    {
      m_common.Clear(StyleFlags.NonPredefined);
      m_databaseMap.Clear();
    }

    /// <summary>
    /// Gets all style names associated with the entity type.
    /// </summary>
    /// <param name="entityType"></param>
    /// <returns></returns>
    public ICollection<string> GetStyleNames(Type entityType)
    {
      StyleGroup group = m_common.GetStyleGroup(entityType);
      if (group == null)
        return new string[0];
      return group.GetStyleNames();
    }

    /// <summary>
    /// Checks, whether the style is present in at least one database.
    /// </summary>
    public bool IsPresentInDatabases(Guid styleId)
    {
      foreach (TypedStyleTable table in m_databaseMap.Values)
      {
        if (table.Get(styleId) != null)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Checks, whether the style is present in the databases except the specified one.
    /// </summary>
    public bool IsPresentInOtherDatabases(Guid styleId, Database db)
    {
      foreach (TypedStyleTable table in m_databaseMap.Values)
      {
        if (table.Database != db)
          if (table.Get(styleId) != null)
            return true;
      }
      return false;
    }

    #endregion

    #region CRUD

    /// <summary>
    /// Adds a style to the common table.
    /// </summary>
    public void Add(Style style)
    {
      m_common.Add(style);
    }

    /// <summary>
    /// Adds a style to the common table, either overwriting a present one or not.
    /// </summary>
    public void Add(Style style, bool overwrite)
    {
      m_common.Add(style, overwrite);
    }

    /// <summary>
    /// Adds a style to the common table only if the style is absent there.
    /// Otherwise, the style parameter is not added and the present one
    /// becomes non-obsolete.
    /// </summary>
    /// <param name="style"></param>
    public void AddIfAbsent(Style style)
    {
      m_common.AddIfAbsent(style);
    }

    /// <summary>
    /// Adds a style to the specified database table and to the common style table.
    /// Without overwriting, a style present in the common table stays there
    /// and becomes non-obsolete.
    /// </summary>
    public void Add(Style style, Database database, bool overwrite)
    {
      // The database table is created on first use. Without overwrite, an instance already in the
      // common table is kept and only loses its obsolete mark.
      TypedStyleTable table = ForceTable(database);
      table.Add(style, overwrite);
      if (overwrite)
        m_common.Add(style, overwrite);
      else
        m_common.AddIfAbsent(style);
    }

    /// <summary>
    /// Adds a style only if the style is absent in the specified database or common table.
    /// Otherwise, the style parameter is not added
    /// and the present one in the database and the common table becomes non-obsolete.
    /// </summary>
    public void AddIfAbsent(Style style, Database database)
    {
      TypedStyleTable table = ForceTable(database);
      table.AddIfAbsent(style);
      m_common.AddIfAbsent(style);
    }

    /// <summary>
    /// Removes the style from the common table. If bFromAllDatabases is true,
    /// it is removed from all database tables too.
    /// </summary>
    public void Remove(Style style, bool bFromAllDatabases)
    {
      // always remove from the common table
      m_common.Remove(style);

      // remove from all database tables, if this style is present there
      if (bFromAllDatabases)
      {
        foreach (TypedStyleTable table in m_databaseMap.Values)
        {
          table.Remove(style);
        }
      }
    }

    /// <summary>
    /// Removes the style from the common table. If bFromAllDatabases is true,
    /// it is removed from all database tables too.
    /// </summary>
    public void Remove(Guid styleId, bool bFromAllDatabases)
    {
      // always remove from the common table
      m_common.Remove(styleId);

      // remove from all database tables, if this style is present there
      if (bFromAllDatabases)
      {
        foreach (TypedStyleTable table in m_databaseMap.Values)
        {
          table.Remove(styleId);
        }
      }
    }

    /// <summary>
    /// Removes the style from the table of the specified database.
    /// The common table stays unchanged.
    /// </summary>
    public void RemoveFromDatabase(Style style, Database database)
    {
      TypedStyleTable table = GetTable(database);
      if (table != null)
        table.Remove(style);
    }

    /// <summary>
    /// Removes the style from the table of the specified database.
    /// The common table stays unchanged.
    /// </summary>
    public void RemoveFromDatabase(Guid styleId, Database database)
    {
      TypedStyleTable table = GetTable(database);
      if (table != null)
        table.Remove(styleId);
    }

    /// <summary>
    /// If the style is present in some databases, it is removed from the user profile
    /// (and Added to the common table). Otherwise, it is removed from the common table
    /// completely and the method returns true.
    /// </summary>
    public bool RemoveFromUserProfile(Style style)
    {
      // can not remove predefined style from user profile
      if (style.IsPredefined)
        return false;

      // style is present in at least one database
      if (CheckPresentInDatabases(style.Id))
      {
        // The style stays in the common table, and the profile flag is cleared on the common
        // instance and on every database copy.
        style.FromUserProfile = false;

        Style common = this[style.Id];
        if (common == null)
        {
          // just add this style anew since it was obsolete in other databases
          Add(style);
        }
        else
          common.FromUserProfile = false;

        RemoveFlagsInDatabaseStyles(style.Id, StyleFlags.UserProfile);
        return false;
      }
      // if it is the last style in the databases
      else
      {
        // No database holds the style, so removing it from the common table drops it completely.
        m_common.Remove(style.Id);
        return true;
      }
    }

    /// <summary>
    /// Style is not added to any database. But it will be listed among all
    /// attainable styles.
    /// </summary>
    public bool AddToUserProfile(Style style)
    {
      // can not add predefined style to user profile
      if (style.IsPredefined)
        return false;

      Style common = this[style.Id];
      if (common == null)
      {
        // just add this style anew since it was obsolete in other databases
        Add(style);
      }
      else
        common.FromUserProfile = true;

      style.FromUserProfile = true;

      AddFlagsInDatabaseStyles(style.Id, StyleFlags.UserProfile);
      return true;
    }

    /// <summary>
    /// Don't call this method from Style constructor!
    /// </summary>
    public void RemoveDatabaseTable(Database db)
    {
      try
      {
        TypedStyleTable table;
        if (m_databaseMap.TryGetValue(db, out table))
        {
          // The table is taken out of the map first, so IsPresentInDatabases below ignores this
          // database. A common style is dropped only if it is not predefined, not from the user
          // profile, and held by no remaining database.
          m_databaseMap.Remove(db);

          Dictionary<Guid, Style> renewableStyles = new Dictionary<Guid, Style>();

          foreach (Style outdatedStyle in table)
          {
            Style style = m_common.Get(outdatedStyle.Id);
            if (style != null && !style.IsPredefined && !style.FromUserProfile &&
              !IsPresentInDatabases(style.Id))
            {
              renewableStyles[style.Id] = style;
            }
          }

          // Removal touches only the common table; the detached table is simply dropped.
          foreach (Guid id in renewableStyles.Keys)
          {
            Remove(id, false);
          }
        }
      }
      catch (Exception) {}
    }

    public void ResetDatabaseTable(Database db)
    {
      TypedStyleTable table;
      if (m_databaseMap.TryGetValue(db, out table))
      {
        table.NeedUpdate = true;
      }
      // Nothing is reloaded here; the reload runs on the next read or enumeration of each table.
      m_common.NeedUpdate = true;
    }

    public Style Get(Guid id, Database db)
    {
      TypedStyleTable table = GetTable(db);
      if (table == null)
        return null;
      return table.Get(id);
    }

    public Style Get(Guid id, Database db, Type entityType)
    {
      TypedStyleTable table = GetTable(db);
      if (table == null)
        return null;
      Style style = table.Get(id);
      if (style == null)
        return null;
      // Exact type match; a style whose entity type is a subclass is not returned.
      if (style.EntityType != entityType)
        return null;
      return style;
    }

    public bool CheckPresentInDatabases(Guid styleId)
    {
      foreach (TypedStyleTable table in m_databaseMap.Values)
      {
        Style style = table.Get(styleId);
        if (style != null)
          return true;
      }

      return false;
    }

    #endregion

    #region IEnumerable<Style>

    public IEnumerator<Style> GetEnumerator()
    {
      return m_common.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerable<Style> GetStyles()
    {
      return this;
    }

    public IEnumerable<Style> GetStyles(Type entityType)
    {
      return m_common.GetCollection(entityType);
    }

    public IEnumerable<Style> GetStyles(Database db)
    {
      TypedStyleTable table = GetTable(db);
      // Read methods never create a database table; only the Add methods do, through ForceTable.
      if (table == null)
        return new Style[0];
      return table;
    }

    public IEnumerable<Style> GetStyles(Database db, Type entityType)
    {
      TypedStyleTable table = GetTable(db);
      if (table == null)
        return new Style[0];
      return table.GetCollection(entityType);
    }

    #endregion

    #region Internals

    internal StyleGroup GetStyleGroup(Type entityType)
    {
      return m_common.GetStyleGroup(entityType);
    }

    internal StyleGroup GetStyleGroup(Database db, Type entityType)
    {
      TypedStyleTable table = GetTable(db);
      if (table == null)
        return null;
      return table.GetStyleGroup(entityType);
    }

    #endregion

    #region Private methods

    private TypedStyleTable GetTable(Database db)
    {
      TypedStyleTable table;
      if (m_databaseMap.TryGetValue(db, out table))
        return table;
      return null;
    }

    private TypedStyleTable ForceTable(Database database)
    {
      TypedStyleTable table;
      if (m_databaseMap.TryGetValue(database, out table))
        return table;

      table = new TypedStyleTable(this, database);
      m_databaseMap.Add(database, table);
      return table;
    }

    private void AddFlagsInDatabaseStyles(Guid styleId, StyleFlags flags)
    {
      foreach (TypedStyleTable table in m_databaseMap.Values)
      {
        Style style = table.Get(styleId);
        if (style != null)
          style.Flags |= flags;
      }
    }

    private void RemoveFlagsInDatabaseStyles(Guid styleId, StyleFlags flags)
    {
      foreach (TypedStyleTable table in m_databaseMap.Values)
      {
        Style style = table.Get(styleId);
        if (style != null)
          style.Flags &= ~flags;
      }
    }

    #endregion

    /// <summary>
    /// Non-typed table for styles. It is designated to store styles associated
    /// with the same document (database).
    /// </summary>
    [Serializable]
    internal class StyleTable : Dictionary<Guid, Style>, IEnumerable<Style>
    {
      public void Clear(StyleFlags flags)
      {
        // Values are copied first because removing while enumerating the dictionary would throw. A
        // style is removed if it has any of the given flags.
        Style[] list = new Style[this.Count];
        this.Values.CopyTo(list, 0);
        foreach (Style style in list)
        {
          if ((style.Flags & flags) != 0)
            Remove(style);
        }
      }

      public virtual void Add(Style style)
      {
        // The dictionary's Add throws ArgumentException on a duplicate id.
        Add(style.Id, style);
      }

      public virtual void Add(Style style, bool overwrite)
      {
        if (!overwrite)
          Add(style.Id, style);
        else
          this[style.Id] = style;
      }

      /// <summary>
      /// A present style is kept and un-obsoleted, and false is returned. The new instance is not
      /// stored.
      /// </summary>
      public virtual bool AddIfAbsent(Style style)
      {
        Style existing;
        if (TryGetValue(style.Id, out existing))
        {
          existing.IsObsolete = false;
          return false;
        }
        else
        {
          this.Add(style.Id, style);
          return true;
        }
      }

      public virtual bool Remove(Style style)
      {
        return Remove(style.Id);
      }

      public Style Get(Guid id)
      {
        Style result;
        if (this.TryGetValue(id, out result))
          return result;
        return null;
      }

      /// <summary>
      /// This hides the dictionary enumerator, so foreach over a StyleTable yields styles. Through
      /// a Dictionary reference it still yields key-value pairs.
      /// </summary>
      public new IEnumerator<Style> GetEnumerator()
      {
        return (IEnumerator<Style>)Values.GetEnumerator();
      }
    }

    /// <summary>
    /// Typed table for styles. It is designated to store styles associated
    /// with the same document (database) and with the same entity type.
    /// </summary>
    [Serializable]
    internal class TypedStyleTable : Dictionary<Type, StyleGroup>, IEnumerable<Style>
    {
      private StyleManager m_owner;
      /// <summary>
      /// Holds every style of the table by id. Each style here should also be in the group for its
      /// EntityType, so every add and remove touches both.
      /// </summary>
      private StyleTable m_common = new StyleTable();
      private Database m_database;

      private Dictionary<Guid, Style> m_removedStyles = new Dictionary<Guid, Style>();
      private bool m_removeEmptyGroups;

      private bool m_resetStyleGroup = true;
      private bool m_needUpdate;
      private bool m_updateCycle;
      private object m_sync = new object();

      public bool NeedUpdate
      {
        get { return m_needUpdate; }
        set { SetNeedUpdate(value); }
      }

      public bool ResetStyleGroup
      {
        get { return m_resetStyleGroup; }
      }

      public Database Database
      { get { return m_database; } }

      public TypedStyleTable(StyleManager owner, Database db)
      {
        m_owner = owner;
        m_database = db;
      }

      /// <summary>
      /// In stand-alone mode, groups left empty by a removal are dropped and ResetStyleGroup is
      /// false.
      /// </summary>
      public TypedStyleTable(StyleManager owner, Database db, bool standAloneMode)
      {
        m_owner = owner;
        m_database = db;
        m_removeEmptyGroups = standAloneMode;
        m_resetStyleGroup = !standAloneMode;
      }

      #region Basic CRUD

      public void Clear()
      {
        base.Clear();
        m_common.Clear();
      }

      public void Clear(StyleFlags flags)
      {
        m_common.Clear(flags);
        foreach (StyleGroup group in this.Values)
        {
          group.Clear(flags);
        }
      }

      /// <summary>
      /// The group is created before the common add, so a duplicate id that throws here still
      /// leaves the group in place.
      /// </summary>
      public void Add(Style style)
      {
        StyleTable table = ForceTable(style.EntityType);
        m_common.Add(style);
        table.Add(style);
      }

      // Adds the style either overwriting or not overwriting present and obsolete styles
      // A non-obsolete present style results in a new exception.
      // A non-obsolete present style can be forcedly overwritten by calling Add in overwrite mode.
      // The method provides no correspondence between style names and the style id-keys,
      // however the names does not have be unified via StyleNameUnifier since a table has its own keys.
      public void Add(Style style, bool overwrite)
      {
        // A duplicate id without overwrite throws here before the group is touched.
        m_common.Add(style, overwrite);
        StyleTable table = ForceTable(style.EntityType);
        table.Add(style, overwrite);
      }

      // Adds the style only if it is absent or obsolete both in this typed table and in the common table.
      // If the style is absent or obsolete it becomes nonobsolete and the method returns true.
      // If the style is present and not obsolete it is not added and the method returns false.
      public bool AddIfAbsent(Style style)
      {
        // Both tables are always called, so the group also receives the style or un-obsoletes its
        // own copy. The result is true if either table added it.
        bool addCommon = m_common.AddIfAbsent(style);
        StyleTable table = ForceTable(style.EntityType);
        bool add = table.AddIfAbsent(style);
        return (addCommon ? true : add);
      }

      public Style Get(Guid id)
      {
        CheckForUpdate();
        return m_common.Get(id);
      }

      public Style Get(Type entityType, Guid id)
      {
        CheckForUpdate();
        StyleGroup styles;
        if (this.TryGetValue(entityType, out styles))
          return styles.Get(id);
        return null;
      }

      /// <summary>
      /// The group is cleaned even when the common table did not hold the id.
      /// </summary>
      public bool Remove(Style style)
      {
        bool remove = m_common.Remove(style.Id);
        StyleGroup styles;
        if (this.TryGetValue(style.EntityType, out styles))
        {
          bool removeTyped = styles.Remove(style.Id);
          if (m_removeEmptyGroups && styles.Count == 0)
            base.Remove(style.EntityType);
          remove = remove ? true : removeTyped;
        }
        return remove;
      }

      /// <summary>
      /// Only ids present in the common table are removed; the group is located by the stored
      /// style's entity type.
      /// </summary>
      public bool Remove(Guid id)
      {
        Style style;
        if (m_common.TryGetValue(id, out style))
        {
          bool remove = m_common.Remove(style.Id);
          StyleGroup styles;
          if (this.TryGetValue(style.EntityType, out styles))
          {
            styles.Remove(style.Id);
          }
          if (m_removeEmptyGroups && styles.Count == 0)
            base.Remove(style.EntityType);
          return remove;
        }
        return false;
      }

      private StyleTable ForceTable(Type entityType)
      {
        StyleGroup styles;
        if (this.TryGetValue(entityType, out styles))
          return styles;
        styles = new StyleGroup(this, entityType);
        base.Add(entityType, styles);
        return styles;
      }

      #endregion

      #region Collection

      public new IEnumerator<Style> GetEnumerator()
      {
        CheckForUpdate();
        return m_common.GetEnumerator();
      }

      public IEnumerable<Style> GetCollection(Type entityType)
      {
        CheckForUpdate();
        StyleGroup styles;
        if (this.TryGetValue(entityType, out styles))
          return styles;
        return new Style[0];
      }

      #endregion

      #region Internals

      public StyleGroup GetStyleGroup(Type entityType)
      {
        CheckForUpdate();
        StyleGroup group;
        if (this.TryGetValue(entityType, out group))
          return group;
        return null;
      }

      #endregion

      #region Private methods

      private Database ActiveDatabase
      {
        get
        {
          Document adoc = Application.DocumentManager.MdiActiveDocument;
          if (adoc == null)
            return null;
          return adoc.Database;
        }
      }

      // method sets, if the table has become obsolete
      private void SetNeedUpdate(bool value)
      {
        // Only the change from false to true does any work here, and it is ignored while an update
        // is running. Setting false while an update is pending does nothing; only Update clears
        // the flag. If the owner or a database is missing, the method returns before setting the
        // flag, so no update is scheduled.
        if (m_needUpdate == value || m_updateCycle)
          return;

        // if the table is not obsolete
        if (!m_needUpdate)
        {
          // and the database is not actual anymore
          if (value)
          {
            // This lock guards only the marking step; CheckForUpdate and Update do not take it.
            lock (m_sync)
            {
              if (m_owner == null)
                return;
              // take an active database, if the the table is belong to none
              Database db = m_database;
              // The common table has no database of its own, so "other databases" is measured
              // against the active document's database.
              if (db == null)
              {
                db = ActiveDatabase;
                if (db == null)
                  return;
              }

              // Every non-predefined style that is not from the user profile and not held by
              // another database is marked obsolete and remembered. Update removes it afterwards
              // unless its IsObsolete flag has been cleared in the meantime, as AddIfAbsent does
              // for a style it finds already present.
              m_removedStyles.Clear();
              foreach (Style staleStyle in this)
              {
                Style style = m_owner[staleStyle.Id];
                if (style != null && !style.IsPredefined && !style.FromUserProfile &&
                  !m_owner.IsPresentInOtherDatabases(style.Id, db))
                {
                  style.IsObsolete = true;
                  m_removedStyles[style.Id] = style;
                }
              }

              // The flag is set inside the lock and only after the obsolete marks are in place, so
              // an update never runs on a half-marked table.
              m_needUpdate = value;
            }
          }
        }
      }

      // method is called once upon load each new database,
      // whose table needs to be updated
      private void CheckForUpdate()
      {
        if (!m_needUpdate)
          return;

        // Update reloads styles and removes entries, which can call back into Get or enumeration.
        // This flag stops those nested calls from starting a second update. Update swallows every
        // exception, so the flag is always reset.
        if (m_updateCycle)
          return;
        else
          m_updateCycle = true;

        Update();

        m_updateCycle = false;
      }

      private void Update()
      {
        try
        {
          // The flag is cleared before anything else, so nested calls made during the reload see
          // no pending work.
          m_needUpdate = false;

          Database db = m_database;

          if (m_database != null)
          {
            // A disposed database is not reloaded. Its table is detached from the owner, or just
            // emptied when there is no owner, and the remembered obsolete styles are left as they
            // are.
            if (m_database.IsDisposed)
            {
              if (m_owner != null)
                m_owner.RemoveDatabaseTable(m_database);
              else
                Clear();
              return;
            }
          }
          else
            db = ActiveDatabase;

          // For the common table, db is the active database, which may be null when no document is
          // open.
          StyleDBManager.Instance.LoadStyles(db, false);

          foreach (Style removedStyle in m_removedStyles.Values)
          {
            if (removedStyle.IsObsolete)
              Remove(removedStyle.Id);
          }
          m_removedStyles.Clear();
        }
        catch (Exception) {}
      }

      #endregion
    }
  };
}
