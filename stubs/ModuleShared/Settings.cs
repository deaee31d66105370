// Stand-in for the control panel's SDK (ModuleShared): setting stores, their events, and the
// panel's side of them (the setter by node name and the choice lists that the panel shows).
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ModuleShared
{
	public abstract class SettingStore
	{
		public event EventHandler<SettingModifiedEventArgs> SettingModified;

		[JsonIgnore]
		public Dictionary<string, SettingSectionStore> Sections => GetType().GetFields()
			.Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType))
			.ToDictionary(f => f.Name, f => (SettingSectionStore)f.GetValue(this));

		// The module tells the panel of a value it changed itself: the panel shows it and raises nothing.
		public void NotifySettingModified(object sender, SettingModifiedEventArgs e) =>
			Utilities.DefaultLogger.Activity($"Setting {e.NodeName} is now {e.NewValue}");

		// The panel's setter: changes the setting at node (Module.Section.Field) from text.
		public void SetValue(string node, string text)
		{
			var (section, field) = Find(node);
			Type type = field.FieldType;
			object value = type == typeof(string) ? text
				: type.IsEnum ? Enum.Parse(type, text, true)
				: Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			field.SetValue(section, value);
			SettingModified?.Invoke(this, new SettingModifiedEventArgs(node.Split('.')[1], section, field));
		}

		// The panel's choice list for a setting: its StringSelectionSource method, called with this store and the app.
		public object GetSelectionValues(string node, IApplicationWrapper app)
		{
			var source = Find(node).Field.GetCustomAttribute<StringSelectionSourceAttribute>();
			MethodInfo method = source.SourceType.GetMethod(source.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			return method.Invoke(null, new object[] { this, app });
		}

		private (SettingSectionStore Section, FieldInfo Field) Find(string node)
		{
			string[] parts = node.Split('.');
			var section = Sections[parts[1]];
			return (section, section.GetType().GetField(parts[2]) ?? throw new KeyNotFoundException(node));
		}
	}

	public abstract class SettingSectionStore
	{
		// Each setting bound to a game setting (WebSetting.BoundSetting) with its value.
		public IEnumerable<KeyValuePair<string, object>> GetTaggedValues(bool includeDisabled = true) => GetType().GetFields()
			.Where(f => !string.IsNullOrEmpty(f.GetCustomAttribute<WebSettingAttribute>()?.BoundSetting))
			.Select(f => new KeyValuePair<string, object>(f.GetCustomAttribute<WebSettingAttribute>().BoundSetting, ValueOf(f)));

		internal object ValueOf(FieldInfo field)
		{
			object value = field.GetValue(this);
			return value != null && field.FieldType.IsDefined(typeof(WriteAsStringAttribute)) ? value.ToString() : value;
		}
	}

	public class SettingInfo
	{
		public string Tag { get; set; }
	}

	public class SettingModifiedEventArgs : EventArgs
	{
		public string NodeName { get; }
		public SettingInfo SettingInfo { get; }
		public object NewValue { get; }

		// setting: () => store.Section.Field
		public SettingModifiedEventArgs(Expression<Func<object>> setting)
		{
			var member = (MemberExpression)(setting.Body is UnaryExpression u ? u.Operand : setting.Body);
			var sectionMember = (MemberExpression)member.Expression;
			var section = (SettingSectionStore)Expression.Lambda(sectionMember).Compile().DynamicInvoke();
			(NodeName, SettingInfo, NewValue) = Describe(sectionMember.Member.Name, section, (FieldInfo)member.Member);
		}

		internal SettingModifiedEventArgs(string sectionName, SettingSectionStore section, FieldInfo field)
		{
			(NodeName, SettingInfo, NewValue) = Describe(sectionName, section, field);
		}

		private static (string, SettingInfo, object) Describe(string sectionName, SettingSectionStore section, FieldInfo field) => (
			$"{field.DeclaringType.Assembly.GetName().Name}.{sectionName}.{field.Name}",
			new SettingInfo { Tag = field.GetCustomAttribute<WebSettingAttribute>()?.BoundSetting },
			section.ValueOf(field));
	}
}
