using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Every resource the code reads is embedded, by property, by key in the property-grid attributes, and per command id.</summary>
    public class ResourceTests
    {
        static readonly Assembly Plugin = typeof(Telrarex.TelrarexApp).Assembly;

        [Fact]
        public void EveryResourcePropertyOfTheDesignerHasAValue()
        {
            var missing = typeof(Telrarex.Properties.Resources).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string) || p.PropertyType == typeof(System.Drawing.Bitmap))
                .Where(p => p.GetValue(null) == null || p.GetValue(null) as string == "").Select(p => p.Name).ToList();
            Assert.Empty(missing);
        }

        [Fact]
        public void EveryKeyOfTheDisplayNameCategoryAndClassNameAttributesIsAResource()
        {
            var names = new[] { "SibDisplayNameAttribute", "SibCategoryAttribute", "SibClassNameAttribute" };
            var keys = Plugin.GetTypes()
                .SelectMany(t => new MemberInfo[] { t }.Concat(t.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                .SelectMany(CustomAttributeData.GetCustomAttributes)
                .Where(a => names.Contains(a.AttributeType.Name) && a.ConstructorArguments.Count > 0)
                .Select(a => a.ConstructorArguments[0].Value as string).Where(k => k != null).Distinct().ToList();
            Assert.NotEmpty(keys);
            Assert.DoesNotContain(keys, k => Telrarex.Properties.Resources.ResourceManager.GetString(k) == null);
        }

        [Fact]
        public void EnumListsHaveOneItemPerMember()
        {
            var enums = Plugin.GetTypes().Where(t => t.IsEnum && CustomAttributeData.GetCustomAttributes(t)
                .Any(a => a.AttributeType == typeof(TypeConverterAttribute) && a.ConstructorArguments[0].Value is Type c && c.Name == "SibEnum2Converter")).ToList();
            Assert.NotEmpty(enums);
            foreach (var e in enums)
            {
                var list = Telrarex.Properties.Resources.ResourceManager.GetString("E_" + e.Name);
                Assert.True(list != null, "E_" + e.Name);
                Assert.Equal(Enum.GetNames(e).Length, list.Split(';').Length);
            }
        }

        [Fact]
        public void EveryCommandIdIsALocalizedName()
        {
            var ids = Plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>()).Select(a => a.LocalizedNameId).Where(i => i != null).ToList();
            Assert.Equal(39, ids.Count);
            var commands = new System.Resources.ResourceManager("Telrarex.Commands.Commands", Plugin);
            Assert.DoesNotContain(ids, i => commands.GetString(i) == null);
        }
    }
}
