using System;
using System.Linq.Expressions;

namespace Melmevo.Core
{
    public static class PropertyHelper
    {
        /// <summary>
        /// Gives the name of the property the expression reads.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T, object>> expression)
        {
            var conversion = expression.Body as UnaryExpression;
            var member = (MemberExpression)(conversion != null ? conversion.Operand : expression.Body);
            return member.Member.Name;
        }
    }
}
