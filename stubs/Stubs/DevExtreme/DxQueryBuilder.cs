// Stand-in for DevExtreme.AspNet.Data (not served here): builds the filter, sort and summary
// expressions with System.Linq.Expressions, so they run in memory and translate to SQL on EF Core.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;

namespace DevExtreme.AspNet.Data
{
    internal static class DxQueryBuilder
    {
        static readonly MethodInfo DictGet = typeof(DxQueryBuilder).GetMethod(nameof(GetDictValue), BindingFlags.NonPublic | BindingFlags.Static)!;
        static readonly MethodInfo DynEval = typeof(DxQueryBuilder).GetMethod(nameof(EvaluateDynamic), BindingFlags.NonPublic | BindingFlags.Static)!;
        static readonly MethodInfo StringCompare = typeof(string).GetMethod(nameof(string.Compare), new[] { typeof(string), typeof(string) })!;
        static readonly MethodInfo ToLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;

        static bool IsDictionary(Type t) => typeof(IDictionary<string, object>).IsAssignableFrom(t);

        // ---------- members ----------

        /// <summary>The member a selector names: "Name", "Category.Name" (dotted path), matched exactly
        /// first, then ignoring case. Rows that are IDictionary&lt;string, object&gt; (ExpandoObject) give an
        /// object-typed lookup by key.</summary>
        public static Expression Member(Expression row, string selector)
        {
            if (string.IsNullOrWhiteSpace(selector)) throw new ArgumentException("DataSourceLoader: empty selector.");
            if (IsDictionary(row.Type))
                return Expression.Call(DictGet, Expression.Convert(row, typeof(IDictionary<string, object>)), Expression.Constant(selector));
            Expression e = row;
            foreach (var part in selector.Split('.'))
            {
                var member = FindMember(e.Type, part, StringComparison.Ordinal) ?? FindMember(e.Type, part, StringComparison.OrdinalIgnoreCase)
                    ?? throw new ArgumentException($"DataSourceLoader: '{selector}' names no member of {e.Type.Name}.");
                e = Expression.MakeMemberAccess(e, member);
            }
            return e;
        }

        static MemberInfo? FindMember(Type type, string name, StringComparison cmp)
        {
            var flags = BindingFlags.Public | BindingFlags.Instance;
            return (MemberInfo?)type.GetProperties(flags).FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, cmp))
                ?? type.GetFields(flags).FirstOrDefault(f => string.Equals(f.Name, name, cmp));
        }

        static object? GetDictValue(IDictionary<string, object> row, string key)
        {
            if (row.TryGetValue(key, out var v)) return v;
            foreach (var kv in row)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        // ---------- filter ----------

        public static Expression<Func<T, bool>> Filter<T>(IList filter, bool stringToLower)
        {
            var p = Expression.Parameter(typeof(T), "x");
            return Expression.Lambda<Func<T, bool>>(Node(p, filter, stringToLower), p);
        }

        static Expression Node(ParameterExpression p, object? node, bool lower)
        {
            var list = DxJson.AsList(node) ?? throw new ArgumentException("DataSourceLoader: a filter item is not an array.");
            if (list.Count == 0) return Expression.Constant(true);

            var first = DxJson.Unwrap(list[0]);
            if (first is string s0)
            {
                if (s0 == "!" && list.Count == 2) return Expression.Not(Node(p, list[1], lower));
                if (list.Count == 2) return Condition(p, s0, "=", DxJson.Unwrap(list[1]), lower);
                if (list.Count == 3 && DxJson.Unwrap(list[1]) is string op) return Condition(p, s0, op, DxJson.Unwrap(list[2]), lower);
                throw new ArgumentException($"DataSourceLoader: cannot read the filter condition on '{s0}'.");
            }

            // Group: filters joined by "and"/"or"; "and" binds tighter than "or".
            Expression? orAcc = null, andAcc = null;
            foreach (var raw in list)
            {
                var item = DxJson.Unwrap(raw);
                if (item is string word)
                {
                    if (word.Equals("or", StringComparison.OrdinalIgnoreCase) && andAcc != null)
                    {
                        orAcc = orAcc == null ? andAcc : Expression.OrElse(orAcc, andAcc);
                        andAcc = null;
                    }
                    else if (!word.Equals("and", StringComparison.OrdinalIgnoreCase) && !word.Equals("or", StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException($"DataSourceLoader: unexpected '{word}' in a filter group.");
                    continue;
                }
                var e = Node(p, raw, lower);
                andAcc = andAcc == null ? e : Expression.AndAlso(andAcc, e);
            }
            if (andAcc != null) orAcc = orAcc == null ? andAcc : Expression.OrElse(orAcc, andAcc);
            return orAcc ?? Expression.Constant(true);
        }

        static Expression Condition(ParameterExpression p, string field, string op, object? value, bool lower)
        {
            op = op.Trim().ToLowerInvariant();
            if (op == "==") op = "=";
            if (op == "!=") op = "<>";
            var member = Member(p, field);

            if (member.Type == typeof(object))
                return Expression.Call(DynEval, member, Expression.Constant(op), Expression.Constant(value, typeof(object)), Expression.Constant(lower));

            switch (op)
            {
                case "contains":
                case "notcontains":
                case "startswith":
                case "endswith":
                    return StringOp(member, op, value, lower);
                case "=":
                case "<>":
                case "<":
                case ">":
                case "<=":
                case ">=":
                    return Compare(member, op, value, lower, field);
                default:
                    throw new ArgumentException($"DataSourceLoader: unknown filter operation '{op}'.");
            }
        }

        static Expression AsString(Expression member)
        {
            if (member.Type == typeof(string)) return member;
            var underlying = Nullable.GetUnderlyingType(member.Type);
            if (underlying != null)
                return Expression.Condition(Expression.Property(member, "HasValue"),
                    Expression.Call(Expression.Property(member, "Value"), underlying.GetMethod("ToString", Type.EmptyTypes)!),
                    Expression.Constant(null, typeof(string)));
            var toString = Expression.Call(member, member.Type.GetMethod("ToString", Type.EmptyTypes)!);
            return member.Type.IsValueType ? toString
                : Expression.Condition(Expression.Equal(member, Expression.Constant(null, member.Type)), Expression.Constant(null, typeof(string)), toString);
        }

        static Expression Lowered(Expression s) =>
            Expression.Condition(Expression.Equal(s, Expression.Constant(null, typeof(string))), Expression.Constant(null, typeof(string)), Expression.Call(s, ToLower));

        static Expression StringOp(Expression member, string op, object? value, bool lower)
        {
            var s = AsString(member);
            var text = DxJson.ToInvariantString(value) ?? "";
            if (lower) { s = Lowered(s); text = text.ToLowerInvariant(); }
            var name = op switch { "startswith" => nameof(string.StartsWith), "endswith" => nameof(string.EndsWith), _ => nameof(string.Contains) };
            var call = Expression.Call(s, typeof(string).GetMethod(name, new[] { typeof(string) })!, Expression.Constant(text));
            var isNull = Expression.Equal(s, Expression.Constant(null, typeof(string)));
            return op == "notcontains"
                ? Expression.OrElse(isNull, Expression.Not(call))
                : Expression.AndAlso(Expression.Not(isNull), call);
        }

        static Expression Compare(Expression member, string op, object? value, bool lower, string field)
        {
            var type = member.Type;
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            bool canBeNull = !type.IsValueType || underlying != type;

            if (value == null)
            {
                if (!canBeNull) return Expression.Constant(op == "<>");
                var nul = Expression.Constant(null, type);
                return op switch
                {
                    "=" => Expression.Equal(member, nul),
                    "<>" => Expression.NotEqual(member, nul),
                    _ => Expression.Constant(false)
                };
            }

            if (type == typeof(string))
            {
                var text = DxJson.ToInvariantString(value)!;
                Expression left = member;
                if (lower) { left = Lowered(member); text = text.ToLowerInvariant(); }
                var right = Expression.Constant(text, typeof(string));
                if (op == "=") return Expression.Equal(left, right);
                if (op == "<>") return Expression.NotEqual(left, right);
                var cmp = Expression.Call(StringCompare, left, right);
                return Binary(op, cmp, Expression.Constant(0));
            }

            object converted;
            try { converted = ConvertValue(value, underlying); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                throw new ArgumentException($"DataSourceLoader: the filter value '{value}' does not fit '{field}' ({underlying.Name}).", ex);
            }

            Expression l = member, r = Expression.Constant(converted, type);
            if (underlying.IsEnum)
            {
                var numeric = Enum.GetUnderlyingType(underlying);
                var target = type == underlying ? numeric : typeof(Nullable<>).MakeGenericType(numeric);
                l = Expression.Convert(l, target);
                r = Expression.Convert(r, target);
            }
            else if (op is "<" or ">" or "<=" or ">=" && (underlying == typeof(bool) || underlying == typeof(Guid)))
                throw new ArgumentException($"DataSourceLoader: '{op}' does not apply to '{field}' ({underlying.Name}).");
            return Binary(op, l, r);
        }

        static Expression Binary(string op, Expression l, Expression r) => op switch
        {
            "=" => Expression.Equal(l, r),
            "<>" => Expression.NotEqual(l, r),
            "<" => Expression.LessThan(l, r),
            ">" => Expression.GreaterThan(l, r),
            "<=" => Expression.LessThanOrEqual(l, r),
            _ => Expression.GreaterThanOrEqual(l, r)
        };

        /// <summary>Converts a filter value (string, number, bool, date) to the member's type.</summary>
        public static object ConvertValue(object value, Type type)
        {
            if (type.IsInstanceOfType(value)) return value;
            var text = DxJson.ToInvariantString(value)!;
            if (type == typeof(string)) return text;
            if (type.IsEnum)
                return value is string ? Enum.Parse(type, text, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(DateTime))
                return value is DateTimeOffset dto ? dto.UtcDateTime : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset))
                return value is DateTime dt ? new DateTimeOffset(dt) : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateOnly))
                return DateOnly.FromDateTime(value is DateTime d ? d : DateTime.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool))
                return value switch
                {
                    string s when s == "1" || s == "0" => s == "1",
                    string s => bool.Parse(s),
                    _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0
                };
            return Convert.ChangeType(value is bool b ? (b ? 1 : 0) : value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Filter condition on an object-typed value (dictionary rows), evaluated in memory.</summary>
        static bool EvaluateDynamic(object? actual, string op, object? value, bool lower)
        {
            switch (op)
            {
                case "contains":
                case "notcontains":
                case "startswith":
                case "endswith":
                    {
                        var a = DxJson.ToInvariantString(actual);
                        var v = DxJson.ToInvariantString(value) ?? "";
                        var cmp = lower ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                        if (op == "notcontains") return a == null || !a.Contains(v, cmp);
                        if (a == null) return false;
                        return op == "contains" ? a.Contains(v, cmp) : op == "startswith" ? a.StartsWith(v, cmp) : a.EndsWith(v, cmp);
                    }
            }
            if (actual == null || value == null)
                return op == "=" ? actual == value : op == "<>" && actual != value;

            int c;
            if (actual is string sa)
                c = string.Compare(sa, DxJson.ToInvariantString(value), lower ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            else
            {
                object other;
                try { other = ConvertValue(value, actual.GetType()); }
                catch (Exception) { other = value; }
                c = DxObjectComparer.Instance.Compare(actual, other);
            }
            return op switch
            {
                "=" => c == 0,
                "<>" => c != 0,
                "<" => c < 0,
                ">" => c > 0,
                "<=" => c <= 0,
                ">=" => c >= 0,
                _ => throw new ArgumentException($"DataSourceLoader: unknown filter operation '{op}'.")
            };
        }

        // ---------- sort ----------

        public static IQueryable<T> Sort<T>(IQueryable<T> source, IReadOnlyList<SortingInfo> keys)
        {
            bool first = true;
            foreach (var key in keys)
            {
                var p = Expression.Parameter(typeof(T), "x");
                var member = Member(p, key.Selector);
                var lambda = Expression.Lambda(member, p);
                var name = (first ? "OrderBy" : "ThenBy") + (key.Desc ? "Descending" : "");
                bool withComparer = member.Type == typeof(object);
                var method = typeof(Queryable).GetMethods()
                    .Single(m => m.Name == name && m.GetParameters().Length == (withComparer ? 3 : 2))
                    .MakeGenericMethod(typeof(T), member.Type);
                var args = withComparer ? new object[] { source, lambda, DxObjectComparer.Instance } : new object[] { source, lambda };
                source = (IQueryable<T>)method.Invoke(null, args)!;
                first = false;
            }
            return source;
        }

        // ---------- summary ----------

        public static object? Summary<T>(IQueryable<T> source, SummaryInfo info, Func<int> count)
        {
            var type = (info.SummaryType ?? "").Trim().ToLowerInvariant();
            if (type == "count") return count();
            if (type is not ("sum" or "min" or "max" or "avg"))
                throw new ArgumentException($"DataSourceLoader: unknown summary type '{info.SummaryType}'.");

            var p = Expression.Parameter(typeof(T), "x");
            var member = Member(p, info.Selector ?? "");
            if (member.Type == typeof(object)) return DynamicSummary(source.AsEnumerable(), Expression.Lambda<Func<T, object?>>(member, p).Compile(), type);

            var underlying = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
            if (type is "min" or "max")
            {
                var target = underlying.IsValueType ? typeof(Nullable<>).MakeGenericType(underlying) : underlying;
                var selector = Expression.Lambda(Expression.Convert(member, target), p);
                var m = typeof(Queryable).GetMethods()
                    .Single(x => x.Name == (type == "min" ? "Min" : "Max") && x.IsGenericMethodDefinition && x.GetGenericArguments().Length == 2 && x.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(T), target);
                return m.Invoke(null, new object[] { source, selector });
            }

            var numeric = underlying == typeof(int) || underlying == typeof(long) || underlying == typeof(float) || underlying == typeof(double) || underlying == typeof(decimal)
                ? underlying
                : underlying == typeof(short) || underlying == typeof(byte) || underlying == typeof(sbyte) || underlying == typeof(ushort) ? typeof(int)
                : underlying == typeof(uint) ? typeof(long)
                : underlying == typeof(ulong) ? typeof(decimal)
                : throw new ArgumentException($"DataSourceLoader: '{info.SummaryType}' needs a number, '{info.Selector}' is {underlying.Name}.");
            var nullable = typeof(Nullable<>).MakeGenericType(numeric);
            var sel = Expression.Lambda(Expression.Convert(member, nullable), p);
            var method = typeof(Queryable).GetMethods()
                .Single(x => x.Name == (type == "sum" ? "Sum" : "Average") && x.GetParameters().Length == 2
                    && x.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments()[1] == nullable)
                .MakeGenericMethod(typeof(T));
            return method.Invoke(null, new object[] { source, sel });
        }

        static object? DynamicSummary<T>(IEnumerable<T> rows, Func<T, object?> get, string type)
        {
            var values = rows.Select(get).Where(v => v != null).ToList();
            if (type is "min" or "max")
            {
                if (values.Count == 0) return null;
                var ordered = values.OrderBy(v => v, DxObjectComparer.Instance);
                return type == "min" ? ordered.First() : ordered.Last();
            }
            var numbers = values.Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToList();
            if (type == "sum") return numbers.Sum();
            return numbers.Count == 0 ? null : numbers.Average();
        }
    }

    /// <summary>Orders object values: nulls first, same-type IComparable values by CompareTo, numbers by
    /// value, anything else by its invariant text.</summary>
    internal sealed class DxObjectComparer : IComparer<object?>
    {
        public static readonly DxObjectComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
            if (x.GetType() == y.GetType() && x is IComparable c) return c.CompareTo(y);
            if (IsNumber(x) && IsNumber(y))
                return Convert.ToDouble(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(y, CultureInfo.InvariantCulture));
            return string.Compare(DxJson.ToInvariantString(x), DxJson.ToInvariantString(y), StringComparison.Ordinal);
        }

        static bool IsNumber(object o) => o is int or long or short or byte or sbyte or uint or ulong or ushort or float or double or decimal;
    }
}
