/*
 * A write-only Json.NET converter that serializes a FilterExpression tree as a tree of FilterData
 * nodes. If an expression has a DisplayFilter, that filter alone stands for it. Otherwise And and
 * Or expressions are simplified: with no conditions they become null, with one condition that
 * condition is unwrapped, and with several they become an And/Or node with children. Any other
 * expression class serializes as null. Leaf values are normalized into forms the client can
 * handle, such as UTC date strings, state names or integers.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Ralsalia.Common.Filter;

using Web.Management.Core.Search;

namespace Web.Management.Core.Serializer
{
    public class FilterExpressionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(FilterExpression).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value is first turned into a JToken only to see its shape. Anything that doesn't
            // serialize to a JSON object is written unchanged, and only objects go through the
            // FilterData mapping.
            JToken t = JToken.FromObject(value);
            if (t.Type != JTokenType.Object)
            {
                t.WriteTo(writer);
            }
            else
            {
                FilterData filterData = GetWebFilterExpression(value as FilterExpression);
                if (filterData != null)
                {
                    JToken t1 = JToken.FromObject(filterData);
                    JObject o = (JObject)t1;
                    o.WriteTo(writer);
                }
                else
                {
                    // An expression that maps to nothing is written as JSON null rather than
                    // skipped.
                    writer.WriteNull();
                }
            }
        }

        /// <summary>
        /// Because CanRead is false, Json.NET deserializes these types without the converter, so
        /// ReadJson is never reached.
        /// </summary>
        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        private FilterData GetWebFilterExpression(FilterExpression filterExpression)
        {
            if (filterExpression == null)
            {
                return null;
            }

            // A display filter takes precedence, and the expression's nested descriptions and
            // expressions are then ignored.
            FilterDescription filterDescription = filterExpression.DisplayFilter;
            if (filterDescription != null)
            {
                return PopulateFilterData(filterDescription);
            }

            Type expressionType = filterExpression.GetType();
            int descriptionsCounter = filterExpression.FilterDescriptions.Count;
            int expressionsCounter = filterExpression.FilterExpressions.Count;
            int conditionsCounter = descriptionsCounter + expressionsCounter;

            // This compares exact types, so a subclass of FilterAndExpression or
            // FilterOrExpression falls through to the null branch.
            if (expressionType == typeof(FilterAndExpression) || expressionType == typeof(FilterOrExpression))
            {
                if (conditionsCounter == 0)
                {
                    return null;
                }
                else if (conditionsCounter == 1)
                {
                    if (descriptionsCounter == 1)
                    {
                        return PopulateFilterData(filterExpression.FilterDescriptions[0]);
                    }
                    else
                    {
                        return GetWebFilterExpression(filterExpression.FilterExpressions[0]);
                    }
                }
                else
                {
                    FilterData parent = CreateNode(filterExpression);
                    System.Collections.Generic.List<FilterData> children = new System.Collections.Generic.List<FilterData>();
                    foreach (FilterDescription child in filterExpression.FilterDescriptions)
                    {
                        // Null descriptions, and nested expressions that map to null, are dropped.
                        // For example, an Or of two empty Ands yields no children and so returns
                        // null. After dropping, a node may be left with one child, and it stays
                        // wrapped.
                        if (child != null)
                            children.Add(PopulateFilterData(child));
                    }
                    FilterData grandChildTemp;
                    foreach (FilterExpression child in filterExpression.FilterExpressions)
                    {
                        grandChildTemp = GetWebFilterExpression(child);
                        if (grandChildTemp != null)
                            children.Add(grandChildTemp);
                    }
                    if (children.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        parent.Children = children.ToArray();
                        return parent;
                    }
                }
            }
            else
            {
                return null;
            }
        }

        private FilterData CreateNode(FilterExpression filterExpression)
        {
            Type expressionType = filterExpression.GetType();
            // Any expression that isn't an And becomes an Or node; only And and Or expressions
            // reach this method.
            var type = (expressionType == typeof(FilterAndExpression)) ? NewFilterExpressionBuilder.And : NewFilterExpressionBuilder.Or;
            // An inner node carries its operator marker in Field and an empty Value. Its
            // conditions go in Children.
            return new FilterData() { Field = type, Value = "" };
        }

        private FilterData PopulateFilterData(FilterDescription description)
        {
            var descriptionValue = description.Value;
            if (descriptionValue != null)
            {
                // For field 2340 the value's text is parsed as a ContainerCompositeState and
                // replaced by its integer. Enum.TryParse also accepts numeric text, and if parsing
                // fails the original value is kept.
                if (description.Field == 2340)
                {
                    Ralsalia.Common.SerializedObjects.ContainerCompositeState state;
                    if (Enum.TryParse(descriptionValue.ToString(), out state))
                    {
                        descriptionValue = (int)state;
                    }
                }
                else
                {
                    if (typeof(DateTime).IsAssignableFrom(descriptionValue.GetType()))
                    {
                        var dateValue = (DateTime)descriptionValue;
                        // ensure the value is universal, then covert it to string
                        descriptionValue = dateValue.ToUniversalTime();
                        descriptionValue = ((DateTime)descriptionValue).ToString(NewFilterExpressionBuilder.DateHandler.JSON_UTC_FORMAT);
                    }
                    else if (typeof(Ralsalia.Common.SerializedObjects.ImageVersion).IsAssignableFrom(descriptionValue.GetType()))
                    {
                        descriptionValue = descriptionValue.ToString();
                    }
                    else if (typeof(bool).IsAssignableFrom(descriptionValue.GetType()))
                    {
                        descriptionValue = descriptionValue.ToString();
                    }
                }
            }

            var jsonString = descriptionValue;
            object innerObject = jsonString;
            // This check runs for every field, including 2340, and matches only the exact
            // ContainerServiceStatusInfo type, which is replaced by the name of its State.
            if (jsonString != null && jsonString.GetType() == typeof(Ralsalia.Common.SerializedObjects.ContainerServiceStatusInfo))
            {
                innerObject = ((Ralsalia.Common.SerializedObjects.ContainerServiceStatusInfo)jsonString).State.ToString();
            }
            return new FilterData() { Field = description.Field, Operator = description.Operator.CodeValue, Value = innerObject };
        }
    }
}
