/*
 * Compiles a JSON filter into an Expression<Func<T, bool>> over a parameter named x. Each
 * predicate becomes an access to a property of x, wrapped in a condition chosen by its operator.
 * The conditions are chained with AndAlso, starting from the constant true. BuildCondizione picks
 * the comparison from the lowercased operator. Costante converts the JSON value to the property's
 * type, so a value that cannot convert throws from ToObject.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using TelnoVex.R1Engine.Common.Contracts.Requests;

namespace TelnoVex.R1Engine.Common.Utils
{
    public static class FilterHelper
    {
        /// <summary>
        /// Turns a filter into a predicate on T: the predicates joined with AND, true when there
        /// are none. An unknown field or operator throws ArgumentException.
        /// </summary>
        public static Expression<Func<T, bool>> BuildDynamicWhereClause<T>(FilterContract filter)
        {
            var parametro = Expression.Parameter(typeof(T), "x");
            // Seeding with true makes an empty predicate list yield x => true, and each AndAlso
            // keeps left-to-right short-circuit order.
            Expression corpo = Expression.Constant(true);
            foreach (var predicato in filter.Predicates)
            {
                // Expression.Property throws ArgumentException when T has no property with that
                // name.
                var campo = Expression.Property(parametro, predicato.Field);
                corpo = Expression.AndAlso(corpo, BuildCondizione(campo, predicato.Operator, predicato.Value));
            }
            return Expression.Lambda<Func<T, bool>>(corpo, parametro);
        }

        private static Expression BuildCondizione(MemberExpression campo, string operatore, JToken valore)
        {
            var tipo = campo.Type;
            // A null operator becomes the empty string and falls to the default branch, and case
            // is ignored, so EQ and eq behave alike.
            var op = (operatore ?? "").ToLowerInvariant();
            switch (op)
            {
                case "eq":
                    return Expression.Equal(campo, Costante(valore, tipo));
                case "neq":
                    return Expression.NotEqual(campo, Costante(valore, tipo));
                case "gt":
                case "gte":
                case "lt":
                case "lte":
                    // Strings have no ordering operators: they are compared through
                    // string.CompareOrdinal against 0.
                    Expression sinistra = campo, destra = Costante(valore, tipo);
                    if (tipo == typeof(string))
                    {
                        // For example, gte with the value "M" on a string field builds
                        // CompareOrdinal(x.Field, "M") >= 0.
                        sinistra = Expression.Call(typeof(string).GetMethod("CompareOrdinal", new[] { typeof(string), typeof(string) }), campo, destra);
                        destra = Expression.Constant(0);
                    }
                    return op == "gt" ? Expression.GreaterThan(sinistra, destra)
                         : op == "gte" ? Expression.GreaterThanOrEqual(sinistra, destra)
                         : op == "lt" ? Expression.LessThan(sinistra, destra)
                         : Expression.LessThanOrEqual(sinistra, destra);
                case "contains":
                case "startswith":
                    var metodo = op == "contains" ? "Contains" : "StartsWith";
                    // The null test comes first so that AndAlso skips the method call on a null
                    // string; the value is always converted to string, so these two operators need
                    // a string property.
                    return Expression.AndAlso(Expression.NotEqual(campo, Expression.Constant(null, tipo)),
                        Expression.Call(campo, typeof(string).GetMethod(metodo, new[] { typeof(string) }), Costante(valore, typeof(string))));
                case "in":
                    // Each JSON element is converted to the property's type into a typed array,
                    // for example ["TSHIRT","POLO"] into string[2], so the generic Contains call
                    // matches; a scalar value has no children and yields an empty array that
                    // matches nothing.
                    var elementi = valore.Children().ToList();
                    var valori = Array.CreateInstance(tipo, elementi.Count);
                    for (int i = 0; i < elementi.Count; i++)
                        valori.SetValue(elementi[i].ToObject(tipo), i);
                    return Expression.Call(typeof(Enumerable), "Contains", new[] { tipo }, Expression.Constant(valori), campo);
                default:
                    throw new ArgumentException($"Operatore di filtro non gestito: {operatore}");
            }
        }

        private static ConstantExpression Costante(JToken valore, Type tipo)
        {
            // A missing or JSON null value becomes a typed null constant, and Expression.Constant
            // throws if the property type cannot hold null.
            return Expression.Constant(valore == null || valore.Type == JTokenType.Null ? null : valore.ToObject(tipo), tipo);
        }
    }
}
