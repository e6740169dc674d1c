using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelnoVex.R1Engine.Common.Contracts.Requests
{
    /// <summary>
    /// A filter stored as JSON, {"predicates":[{"field":..,"operator":..,"value":..}]}: every
    /// predicate must hold, and an empty list matches everything.
    /// </summary>
    public class FilterContract
    {
        public List<FilterPredicateContract> Predicates { get; set; } = new List<FilterPredicateContract>();
    }

    /// <summary>
    /// Field is a property name of the filtered type; Operator one of eq, neq, gt, gte, lt, lte,
    /// contains, startswith, in; Value a JSON value, or an array for in.
    /// </summary>
    public class FilterPredicateContract
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public JToken Value { get; set; }
    }
}
