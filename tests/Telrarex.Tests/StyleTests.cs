/*
 * Checks the plug-in's styles by reflection on its assembly, reaching StyleManager, UserProfile
 * and the predefined style classes by name. Predefined classes are found through an attribute
 * named PredefinedStyleAttribute, then compared with the default manager's contents, round-tripped
 * through XML, and saved to and reloaded from a user profile file. DrawingStyles and StyleOf read
 * the drawing's style dictionary and an entity's style key, so the purge test can tell used styles
 * from unused ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Styles;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Styles: the predefined set, the XML form (StyleSerializer) and the styles kept in the drawing.</summary>
    [Collection("host")]
    public class StyleTests
    {
        readonly HostFixture _f;
        public StyleTests(HostFixture f) { _f = f; }
        static readonly System.Reflection.Assembly Plugin = typeof(Style).Assembly;
        /// <summary>
        /// The attribute is matched by type name only, and false leaves out inherited attributes.
        /// </summary>
        static IEnumerable<Type> PredefinedTypes => Plugin.GetTypes().Where(t => t.GetCustomAttributes(false).Any(a => a.GetType().Name == "PredefinedStyleAttribute"));

        [Fact]
        public void EveryPredefinedStyleIsLoadedOncePerEntityType()
        {
            var manager = Plugin.GetType("Telrarex.Styles.StyleManager").GetProperty("Default").GetValue(null);
            var styles = ((IEnumerable<Style>)manager).ToList();
            var predefined = styles.Where(s => s.IsPredefined).ToList();
            // Each marked class must give exactly one loaded predefined style, and no two of them
            // may share an entity type.
            Assert.Equal(PredefinedTypes.Count(), predefined.Count);
            Assert.Equal(predefined.Count, predefined.Select(s => s.EntityType).Distinct().Count());
            Assert.DoesNotContain(null, predefined.Select(s => s.EntityType));
        }

        [Fact]
        public void EveryPredefinedStyleReadsBackFromItsXmlWithTheSameHash()
        {
            foreach (var t in PredefinedTypes)
            {
                // true allows non-public constructors.
                var style = (Style)Activator.CreateInstance(t, true);
                var xml = style.Serialize((StyleSerializationFlags)0);
                var back = Style.Deserialize(xml);
                Assert.True(back != null, t.Name);
                Assert.Equal(style.Hash, back.Hash);
                // Both the hash and the XML text must survive a round trip, so serializing is
                // stable.
                Assert.Equal(xml, back.Serialize((StyleSerializationFlags)0));
            }
        }

        [Fact]
        public void AUserProfileStyleLoadsBackEqualAfterARestart()
        {
            var managerType = Plugin.GetType("Telrarex.Styles.StyleManager");
            var profile = Plugin.GetType("Telrarex.Common.UserProfile");
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            // A clone of the predefined node mark, renamed and given a different TextHeight, so
            // that it differs from the predefined style.
            var style = ((Style)Activator.CreateInstance(PredefinedTypes.First(t => t.Name == "PredefinedNodeMarkStyle"), true)).Clone();
            style.Name = "Profile round trip";
            style.GetType().GetProperty("TextHeight").SetValue(style, 4.5);
            // Two fresh managers stand for the sessions before and after a restart.
            var manager = Activator.CreateInstance(managerType);
            managerType.GetMethod("AddToUserProfile").Invoke(manager, new object[] { style });
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var user = profile.GetProperty("Default").GetValue(null);
            // Save and Load are looked up with non-public flags as well, so they need not be
            // public.
            profile.GetMethod("Save", flags).Invoke(user, new[] { manager, file });

            var restarted = Activator.CreateInstance(managerType);
            profile.GetMethod("Load", flags).Invoke(user, new object[] { restarted, file, Enum.ToObject(profile.GetNestedType("LoadFlags"), 0) });
            System.IO.File.Delete(file);
            // Single fails if the style is missing or loaded twice.
            var back = ((IEnumerable<Style>)restarted).Single(s => s.Id == style.Id);
            Assert.True(back.FromUserProfile);
            Assert.Equal(style.ContentHash, back.ContentHash);
            Assert.Equal(4.5, (double)back.GetType().GetProperty("TextHeight").GetValue(back));
        }

        /// <summary>
        /// Follows the named objects dictionary to "Telrarex", then "Styles", and maps each entry's
        /// key to the first value of its Xrecord. It throws if either dictionary is missing.
        /// </summary>
        internal static Dictionary<string, string> DrawingStyles(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            var styles = (DBDictionary)((DBDictionary)nod.GetAt("Telrarex").GetObject(OpenMode.ForRead)).GetAt("Styles").GetObject(OpenMode.ForRead);
            var d = new Dictionary<string, string>();
            foreach (DBDictionaryEntry e in styles) d[e.Key] = (string)((Xrecord)e.Value.GetObject(OpenMode.ForRead)).Data.AsArray()[0].Value;
            return d;
        }
        /// <summary>
        /// The entity's style key is the fourth value of its "Telrarex" xdata.
        /// </summary>
        static string StyleOf(Entity e) => (string)e.GetXDataForApplication("Telrarex").AsArray()[3].Value;
        /// <summary>
        /// Takes the id iterated last in the current space as the newest entity.
        /// </summary>
        Entity Last() { var ms = (BlockTableRecord)_f.Host.Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead); ObjectId last = ObjectId.Null; foreach (ObjectId id in ms) last = id; return (Entity)last.GetObject(OpenMode.ForRead); }

        [Fact]
        public void PurgeRemovesTheStyleNoEntityUsesAndKeepsTheUsedOne()
        {
            // The node mark's style is recorded before the erase at 5,5 leaves it with no users.
            _f.Run("sibNodeMark\n5,5\n*cancel*\n");
            var unused = StyleOf(Last());
            _f.Host.RunScript("sibLevelMarkOnPlan\n40,40\n");
            var used = StyleOf(Last());
            // Picking 5,5 erases the node mark, so sibPurgeStyles sees only the level mark's style
            // in use.
            _f.Host.RunScript("ERASE\n5,5\nsibPurgeStyles\n");
            var kept = DrawingStyles(_f.Host.Document.Database);
            Assert.True(kept.ContainsKey(used));
            Assert.False(kept.ContainsKey(unused));
        }
    }
}
