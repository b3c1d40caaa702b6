// Stands in for the Dynamics CRM server: the queries of its organization service, run over the
// records in memory (QueryExpression, QueryByAttribute and FetchXML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Crm
{
    public partial class Organization
    {
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is FetchExpression fetch)
                return Run(ParseFetch(fetch.Query));
            if (query is QueryByAttribute byAttribute)
            {
                var expression = new QueryExpression(byAttribute.EntityName) { ColumnSet = byAttribute.ColumnSet, PageInfo = byAttribute.PageInfo };
                for (int i = 0; i < byAttribute.Attributes.Count; i++)
                    expression.Criteria.AddCondition(byAttribute.Attributes[i], ConditionOperator.Equal, byAttribute.Values[i]);
                expression.Orders.AddRange(byAttribute.Orders);
                return Run(expression);
            }
            return Run((QueryExpression)query);
        }

        EntityCollection Run(QueryExpression query)
        {
            var rows = new List<KeyValuePair<Entity, Entity>>();
            foreach (var record in Records(query.EntityName).Where(r => Matches(r, query.Criteria)))
                foreach (var joined in Join(record, query.LinkEntities))
                {
                    var row = Project(record, query.ColumnSet);
                    foreach (var aliased in joined)
                        Add(row, aliased.Key, aliased.Value);
                    rows.Add(new KeyValuePair<Entity, Entity>(record, row));
                }

            IEnumerable<KeyValuePair<Entity, Entity>> ordered = rows;
            var comparer = Comparer<object>.Create(Compare);
            // Only the orders of the main query are applied here, and orders read into a link
            // entity are ignored, while CRM also sorts by them.
            foreach (var order in query.Orders)
            {
                Func<KeyValuePair<Entity, Entity>, object> key = r => Value(r.Key, order.AttributeName);
                ordered = ordered is IOrderedEnumerable<KeyValuePair<Entity, Entity>> sorted
                    ? (order.OrderType == OrderType.Descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer))
                    : (order.OrderType == OrderType.Descending ? ordered.OrderByDescending(key, comparer) : ordered.OrderBy(key, comparer));
            }

            var result = ordered.Select(r => r.Value).ToList();
            var collection = new EntityCollection { EntityName = query.EntityName, TotalRecordCount = -1 };
            if (query.PageInfo != null && query.PageInfo.ReturnTotalRecordCount)
                collection.TotalRecordCount = result.Count;
            // Without a page size this stub returns every match, while CRM returns at most 5,000
            // records a page.
            if (query.PageInfo != null && query.PageInfo.Count > 0)
            {
                int skip = (Math.Max(query.PageInfo.PageNumber, 1) - 1) * query.PageInfo.Count;
                collection.MoreRecords = result.Count > skip + query.PageInfo.Count;
                result = result.Skip(skip).Take(query.PageInfo.Count).ToList();
            }
            collection.Entities.AddRange(result);
            return collection;
        }

        /// <summary>
        /// The rows that the link entities join to a record: for each, the linked columns as
        /// AliasedValue under "alias.attribute". An inner join with no match gives no row.
        /// </summary>
        IEnumerable<List<KeyValuePair<string, object>>> Join(Entity parent, IEnumerable<LinkEntity> links)
        {
            IEnumerable<List<KeyValuePair<string, object>>> rows = new[] { new List<KeyValuePair<string, object>>() };
            foreach (var link in links)
            {
                var linked = Records(link.LinkToEntityName)
                    .Where(r => Same(Value(parent, link.LinkFromAttributeName), Value(r, link.LinkToAttributeName)) && Matches(r, link.LinkCriteria))
                    .SelectMany(match => Join(match, link.LinkEntities).Select(nested => match.Attributes
                        .Where(a => link.Columns.AllColumns || link.Columns.Columns.Contains(a.Key))
                        .Select(a => new KeyValuePair<string, object>((link.EntityAlias ?? link.LinkToEntityName) + "." + a.Key,
                            new AliasedValue(link.LinkToEntityName, a.Key, a.Value)))
                        .Concat(nested)))
                    .ToList();
                if (linked.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter)
                    continue;
                rows = rows.SelectMany(row => linked.Select(columns => row.Concat(columns).ToList())).ToList();
            }
            return rows;
        }

        static object Value(Entity record, string attribute)
        {
            return attribute != null && record.Attributes.TryGetValue(attribute, out var value) ? value : null;
        }

        static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c =>
            {
                object value = Value(record, c.AttributeName);
                if (c.Operator == ConditionOperator.Equal)
                    return Same(value, c.Values[0]);
                if (c.Operator == ConditionOperator.In)
                    return c.Values.Any(v => Same(value, v));
                // Only Equal and In are evaluated, and any other operator throws
                // NotSupportedException here, while CRM also runs operators such as NotEqual,
                // Null, Like or GreaterThan.
                throw new NotSupportedException(c.Operator.ToString());
            }).Concat(filter.Filters.Select(f => Matches(record, f)));
            return Combine(filter.FilterOperator, results);
        }

        static bool Combine(LogicalOperator op, IEnumerable<bool> results)
        {
            var list = results.ToList();
            return list.Count == 0 || (op == LogicalOperator.Or ? list.Contains(true) : !list.Contains(false));
        }

        /// <summary>
        /// Matching as the server does it: a lookup by its id, an option set by its value, text
        /// without case, and "1"/"0" for true/false.
        /// </summary>
        static bool Same(object a, object b)
        {
            return a != null && b != null && string.Equals(Key(a), Key(b), StringComparison.OrdinalIgnoreCase);
        }

        static string Key(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id.ToString();
                case OptionSetValue option: return Key(option.Value);
                case Money money: return Key(money.Value);
                case AliasedValue aliased: return Key(aliased.Value);
                case bool flag: return flag ? "1" : "0";
                case decimal number: return number.ToString("0.#############################", CultureInfo.InvariantCulture);
                case DateTime date: return date.ToUniversalTime().ToString("o");
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        static int Compare(object a, object b)
        {
            a = Plain(a);
            b = Plain(b);
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            if (a is string || b is string || a.GetType() != b.GetType())
                return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            return ((IComparable)a).CompareTo(b);
        }

        static object Plain(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Name;
                case OptionSetValue option: return option.Value;
                case Money money: return money.Value;
                default: return value;
            }
        }

        /// <summary>Reads FetchXML into the QueryExpression it stands for.</summary>
        static QueryExpression ParseFetch(string fetchXml)
        {
            // Attributes of the fetch element such as top, count, page, distinct and aggregate are
            // not read here, though CRM applies them.
            var entity = XElement.Parse(fetchXml).Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = new ColumnSet() };
            ReadNode(entity, query.EntityName, query.ColumnSet, query.Criteria, query.Orders, query.LinkEntities);
            return query;
        }

        static void ReadNode(XElement node, string entityName, ColumnSet columns, FilterExpression criteria, DataCollection<OrderExpression> orders, DataCollection<LinkEntity> links)
        {
            foreach (var attribute in node.Elements("attribute"))
                columns.AddColumn((string)attribute.Attribute("name"));
            columns.AllColumns |= node.Element("all-attributes") != null;
            foreach (var order in node.Elements("order"))
                orders.Add(new OrderExpression((string)order.Attribute("attribute"),
                    (bool?)order.Attribute("descending") == true ? OrderType.Descending : OrderType.Ascending));
            foreach (var filter in node.Elements("filter"))
                criteria.AddFilter(ReadFilter(filter));
            foreach (var element in node.Elements("link-entity"))
            {
                var link = new LinkEntity(entityName, (string)element.Attribute("name"), (string)element.Attribute("to"), (string)element.Attribute("from"),
                    (string)element.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
                {
                    EntityAlias = (string)element.Attribute("alias"),
                    Columns = new ColumnSet()
                };
                ReadNode(element, link.LinkToEntityName, link.Columns, link.LinkCriteria, link.Orders, link.LinkEntities);
                links.Add(link);
            }
        }

        static FilterExpression ReadFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in element.Elements("condition"))
            {
                var values = condition.Elements("value").Select(v => (object)v.Value).ToList();
                if (condition.Attribute("value") != null)
                    values.Insert(0, (string)condition.Attribute("value"));
                string op = (string)condition.Attribute("operator");
                // FetchXML operators other than eq and in throw here, while CRM also accepts ne,
                // null, like and others.
                var expression = new ConditionExpression((string)condition.Attribute("attribute"),
                    op == "eq" ? ConditionOperator.Equal : op == "in" ? ConditionOperator.In : throw new NotSupportedException(op));
                expression.Values.AddRange(values);
                filter.AddCondition(expression);
            }
            foreach (var nested in element.Elements("filter"))
                filter.AddFilter(ReadFilter(nested));
            return filter;
        }
    }
}
