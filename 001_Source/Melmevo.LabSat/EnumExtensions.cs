/*
 * Turns an enum value into display text: the Description attribute of a public static field of its
 * type that holds the same value, otherwise the value's ToString.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Melmevo.LabSat
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Gives the [Description] of whichever name carries the value, else the name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            // Several names can share one value, as ChannelMode's aliases do, so the first
            // matching field that carries a Description is used. Value 0 matches both RfRaw and
            // ChannelAAndChannelBOneBit, and only the latter is described, so the result is
            // "Channel A and B 1 bit".
            var description = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => Equals(field.GetValue(null), value))
                .Select(field => (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)))
                .FirstOrDefault(attribute => attribute != null);
            return description != null ? description.Description : value.ToString();
        }
    }
}
