// Stand-in for the control panel's SDK (ModuleShared): the setting and web API attributes,
// kept as plain data for the panel's side of this stand-in to read.
using System;

namespace ModuleShared
{
	[AttributeUsage(AttributeTargets.Field)]
	public class WebSettingAttribute : Attribute
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string Unit { get; set; }
		public string BoundSetting { get; set; }
		public string BoundControlGroup { get; set; }
		public string ControlType { get; set; }
		public string GroupName { get; set; }
		public int GroupOrder { get; set; }
		public bool Hidden { get; set; }
		public string MaxValue { get; set; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class ProvisionSettingAttribute : Attribute
	{
		public string Name { get; set; }
		public string ValueName { get; set; }
		public string DisplayName { get; set; }
		public object DefaultValue { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class SettingsGroupNameAttribute : Attribute
	{
		public string Name { get; }
		public SettingsGroupNameAttribute(string name) { Name = name; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class StringSelectionSourceAttribute : Attribute
	{
		public Type SourceType { get; }
		public string MethodName { get; }
		public bool Dynamic { get; }
		public bool AllowCustom { get; }

		public StringSelectionSourceAttribute(Type sourceType, string methodName, bool dynamic = false, bool allowCustom = false)
		{
			SourceType = sourceType;
			MethodName = methodName;
			Dynamic = dynamic;
			AllowCustom = allowCustom;
		}
	}

	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class InlineActionAttribute : Attribute
	{
		public string Module { get; }
		public string Method { get; }
		public string DisplayText { get; set; }
		public string Parameters { get; set; }
		public InlineActionAttribute(string module, string method) { Module = module; Method = method; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class RelatedSettingAttribute : Attribute
	{
		public string Setting { get; }
		public RelatedSettingAttribute(string setting) { Setting = setting; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class ReservedPortRangeAttribute : Attribute
	{
		public int Count { get; }
		public ReservedPortRangeAttribute(int count) { Count = count; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class NoWriteIfFalseAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public class NoWriteIfEmptyAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public class NoWriteIfZeroAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public class EnumDisplayNameAttribute : Attribute
	{
		public string Name { get; set; }
		public string DisplayText { get; set; }
	}

	[AttributeUsage(AttributeTargets.Enum)]
	public class WriteAsStringAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public class JSONMethodAttribute : Attribute
	{
		public string Description { get; }
		public JSONMethodAttribute(string description = "") { Description = description; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class RequiresPermissionsAttribute : Attribute
	{
		public object Permission { get; }
		public RequiresPermissionsAttribute(object permission) { Permission = permission; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class UserActionAttribute : Attribute
	{
		public string Name { get; }
		public UserActionAttribute(string name) { Name = name; }
	}
}
