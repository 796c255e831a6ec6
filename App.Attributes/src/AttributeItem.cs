/*
 * Holds the small data types the attribute writers share: a rendered attribute paired with the
 * entry it came from, an index of entries by target, and enums for an entry's reach and for the
 * members it selects.
 */
using System;
using System.Collections.Generic;

namespace App.Attributes
{
    /// <summary>
    /// Pairs an entry with the script text rendered for it; the merge step reads the entry, and the
    /// output takes the text.
    /// </summary>
    internal class AttributeItem
    {
        private AttributeEntry context;
        private string code;

        public AttributeEntry GetContext()
        {
            return this.context;
        }

        public void SetContext(AttributeEntry value)
        {
            this.context = value;
        }

        public string GetCode()
        {
            return this.code;
        }

        public void SetCode(string value)
        {
            this.code = value;
        }
    }

    internal class AttributeIndex : Dictionary<AttributeTargets, List<AttributeEntry>>
    {
    }

    internal enum Visibility
    {
        None,
        Local,
        Global
    }

    /// <summary>Which members (or types) an aspect applies to; None means every one.</summary>
    [Flags]
    internal enum MemberSelector
    {
        None = 0,
        Public = 1,
        Protected = 2,
        Internal = 4,
        Private = 8,
        Static = 16,
        Instance = 32
    }
}
