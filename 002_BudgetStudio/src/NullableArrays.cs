using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace BudgetStudio {
/// <summary>
/// Reads the decimal?[] month arrays of BudgetItem and BudgetYear element by element. Mono's
/// JavaScriptSerializer builds such an array with ArrayList.ToArray, which throws "Specified cast
/// is not valid" as soon as one entry is null; every other property is converted by the
/// serializer itself, and writing gives the same JSON as without this converter.
/// </summary>
sealed class NullableArrays : JavaScriptConverter {
    public override IEnumerable<Type> SupportedTypes { get { return new[] { typeof(BudgetItem), typeof(BudgetYear) }; } }
    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer) {
        object result = Activator.CreateInstance(type);
        foreach (var property in type.GetProperties()) {
            object value;
            if (!dictionary.TryGetValue(property.Name, out value)) continue;
            IList list = value as IList;
            property.SetValue(result, property.PropertyType == typeof(decimal?[]) && list != null ? list.Cast<object>().Select(x => (decimal?)serializer.ConvertToType(x, typeof(decimal?))).ToArray() : serializer.ConvertToType(value, property.PropertyType));
        }
        return result;
    }
    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer) { return obj.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(obj)); }
}
}
