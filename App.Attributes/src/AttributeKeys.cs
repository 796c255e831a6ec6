/*
 * Supplies every fixed string the attribute writers use as a method call, so names, string.Format
 * templates and messages sit in one place. In the templates, doubled braces print as single
 * literal braces. The field writer fills the numbered slots with the aspect's type name or alias
 * (0), the member name (1), the target expression (2), positional arguments (3) and named
 * arguments (4).
 */
namespace Metadata
{
    /// <summary>Every string the plug-in uses: names of the aspect library's types and settings, templates and messages.</summary>
    internal static class AttributeKeys
    {
        public static string AspectTypeName() { return "Aspects.Aspect"; }

        public static string MethodAspectTypeName() { return "Aspects.MethodAspect"; }

        public static string PropertyAspectTypeName() { return "Aspects.PropertyAspect"; }

        public static string MemberAspectTypeName() { return "Aspects.MemberAspect"; }

        public static string FieldAspectTypeName() { return "Aspects.FieldAspect"; }

        public static string ParameterAspectTypeName() { return "Aspects.ParameterAspect"; }

        public static string TypeAspectTypeName() { return "Aspects.TypeAspect"; }

        public static string InitAspectTypeName() { return "Aspects.InitAspect"; }

        public static string MemberListAttribute() { return "Aspects.MemberListAttribute"; }

        public static string ExcludeAttribute() { return "Aspects.ExcludeAttribute"; }

        public static string OrderSetting() { return "Order"; }

        public static string VisibilitySetting() { return "Visibility"; }

        public static string RemoveSetting() { return "Remove"; }

        public static string ReplaceSetting() { return "Replace"; }

        public static string ExclusiveSetting() { return "Exclusive"; }

        public static string MemberSelectorSetting() { return "MemberSelector"; }

        public static string TypeSelectorSetting() { return "TypeSelector"; }

        public static string MemberPatternSetting() { return "MemberPattern"; }

        public static string TypePatternSetting() { return "TypePattern"; }

        public static string AttributeUsageTypeName() { return "System.AttributeUsageAttribute"; }

        public static string AllowMultipleSetting() { return "AllowMultiple"; }

        /// <summary>
        /// Slot 4 is written as quoted text; in the arguments variant below it moves to slot 5, so
        /// that slot 4 can carry the named arguments inside a literal brace pair.
        /// </summary>
        public static string MethodFormat() { return "new {0}({3}).init({2}, \"{1}\", \"{4}\");"; }

        public static string MethodArgumentsFormat() { return "new {0}({3}).init({2}, \"{1}\", \"{5}\", {{ {4} }});"; }

        /// <summary>
        /// Filled with type Log, member count, target this and positional text 1, this gives new
        /// Log(1).init(this, "count");
        /// </summary>
        public static string MemberFormat() { return "new {0}({3}).init({2}, \"{1}\");"; }

        /// <summary>
        /// Same as the member form, but the named arguments land in an object literal: with named
        /// text level: 2 the tail of the output becomes { level: 2 }.
        /// </summary>
        public static string MemberArgumentsFormat() { return "new {0}({3}).init({2}, \"{1}\", {{ {4} }});"; }

        public static string ParameterFormat() { return "new {0}({3}).init({2}, \"{1}\", \"{4}\", {5}, {6});"; }

        public static string ParameterArgumentsFormat() { return "new {0}({3}).init({2}, \"{1}\", \"{5}\", {6}, {7}, {{ {4} }});"; }

        /// <summary>
        /// Concatenates slots 0, 1, 3 and 4 with no separators, so any parentheses must come from
        /// the values passed in; the arguments variant ends with an init call that takes the named
        /// arguments as an object literal.
        /// </summary>
        public static string InitFormat() { return "new {0}{1}{3}{4}"; }

        public static string InitArgumentsFormat() { return "new {0}{1}{3}{5}.init({{ {4} }})"; }

        public static string FormatOpening() { return "("; }

        public static string FormatSeparator() { return ", "; }

        public static string FormatClosing() { return ")"; }

        public static string MembersOpening() { return "this.$init(["; }

        public static string MembersClosing() { return "], "; }

        public static string BlockClosing() { return ");"; }

        public static string EmptyInit() { return "{}"; }

        public static string ListOpening() { return "["; }

        public static string ListSeparator() { return ", "; }

        public static string ListClosing() { return "]"; }

        /// <summary>
        /// Prints {members: X} for an argument X, since each doubled brace becomes one literal
        /// brace.
        /// </summary>
        public static string ListFormat() { return "{{members: {0}}}"; }

        public static string InsertListFormat() { return ", members: {0}"; }

        public static string InsertNameFormat() { return ", name: {0}"; }

        /// <summary>
        /// Prefix and suffix each carry a double quote, so a name wrapped by them comes out as a
        /// quoted string such as "field:count".
        /// </summary>
        public static string FieldPrefix() { return "\"field:"; }

        public static string PropertyPrefix() { return "\"property:"; }

        public static string MemberSuffix() { return "\""; }

        public static string ReadOnlyFieldError() { return "A member list names a read-only field: "; }

        public static string ReadOnlyPropertyError() { return "A member list names a property without a setter: "; }

        public static string MissingMemberError() { return "A member list names a missing member: "; }

        /// <summary>
        /// Filled by the aspect check with the plan name, the numeric limit and the refused
        /// aspect's name, in that order.
        /// </summary>
        public static string GetLimitExceededFormat() { return "The {0} plan allows {1} distinct aspects per assembly; aspect {2} is refused."; }

        /// <summary>
        /// Serves as the starting value of both argument builders, so an attribute with no
        /// arguments yields an empty argument string.
        /// </summary>
        public static string GetEmpty() { return ""; }

        public static string GetSeparator() { return ", "; }

        /// <summary>
        /// Joins a named argument's emitted name to its script value, giving for example Level: 2;
        /// the separator above goes between pairs.
        /// </summary>
        public static string GetNamedArgumentFormat() { return "{0}: {1}"; }

        public static string GetMethodTarget() { return "method"; }

        public static string PropertyArgument() { return "property"; }

        public static string TargetArgument() { return "this"; }

        public static string PositionKey() { return "position"; }

        public static string ArgumentNameKey() { return "argument"; }

        public static string FieldTypeKey() { return "type"; }

        public static string TargetNameKey() { return "target"; }

        public static string ValueKey() { return "value"; }

        public static string GetterPosition() { return "0"; }

        public static string PropertyExpectedMessage() { return "A property or indexer declaration was expected."; }

        public static string LicenseAttribute1() { return "System.Reflection.AssemblyTitleAttribute"; }

        public static string LicenseAttribute2() { return "System.Reflection.AssemblyDescriptionAttribute"; }

        public static string LicenseAttribute3() { return "System.Reflection.AssemblyCompanyAttribute"; }

        public static string LicenseAttribute4() { return "System.Reflection.AssemblyProductAttribute"; }

        public static string LicenseAttribute5() { return "System.Reflection.AssemblyCopyrightAttribute"; }

        public static string LicenseAttribute6() { return "System.Reflection.AssemblyTrademarkAttribute"; }

        public static string AssemblyNameKey() { return "AssemblyName"; }

        public static string AttributeSuffix() { return "Attribute"; }

        public static string SuffixReplacement() { return ""; }

        public static string StringTypeName() { return "System.String"; }
    }
}
