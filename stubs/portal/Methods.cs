// REST methods of the portal stand-in (see Portal.cs), on the store seeded from data.json.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Portal
{
    partial class Server
    {
        int valueId = 1000;

        Dictionary<string, Func<Dictionary<string, string>, JObject>> Methods()
        {
            var methods = new Dictionary<string, Func<Dictionary<string, string>, JObject>>();
            // CRM, users and departments: a list with filter, order and paging, or the rows of an owner id
            foreach (JProperty method in ((JObject)store["crm"]).Properties())
            {
                JToken data = method.Value;
                if (data is JArray) methods[method.Name] = q => Listed((JArray)data, q);
                else methods[method.Name] = q => new JObject { ["result"] = data[Get(q, "id")] ?? new JArray() };
            }
            foreach (var method in new Dictionary<string, Func<Dictionary<string, string>, JObject>>
            {
                ["lists.get"] = ListsGet,
                ["lists.field.get"] = q => WithList(q, list => new JObject { ["result"] = list["fields"] }),
                ["lists.element.get"] = q => WithList(q, list => ElementGet(list, q)),
                ["lists.element.add"] = q => WithList(q, list => ElementSave(list, q, null)),
                ["lists.element.update"] = q => WithList(q, list => ElementSave(list, q, q.ContainsKey("ELEMENT_ID") ? q["ELEMENT_ID"] : "")),
            })
                methods[method.Key] = method.Value;
            return methods;
        }

        /// <summary>Compares as dates where both are dates, else as text.</summary>
        static int Compare(JToken a, string b)
        {
            DateTimeOffset x, y;
            if (DateTimeOffset.TryParse((string)a, out x) && DateTimeOffset.TryParse(b, out y)) return x.CompareTo(y);
            return string.CompareOrdinal((string)a, b);
        }

        /// <summary>filter[FIELD], filter[>FIELD], filter[<FIELD] and order[FIELD]=ASC|DESC, then paging.</summary>
        static JObject Listed(JArray data, Dictionary<string, string> q)
        {
            IEnumerable<JToken> items = data;
            foreach (var p in q.Where(p => p.Key.StartsWith("filter[", StringComparison.OrdinalIgnoreCase)))
            {
                string field = p.Key.Substring(7).TrimEnd(']');
                if (field.StartsWith(">")) items = items.Where(i => Compare(i[field.Substring(1)], p.Value) > 0);
                else if (field.StartsWith("<")) items = items.Where(i => Compare(i[field.Substring(1)], p.Value) < 0);
                else items = items.Where(i => (string)i[field] == p.Value);
            }
            foreach (var p in q.Where(p => p.Key.StartsWith("order[", StringComparison.OrdinalIgnoreCase)))
            {
                string field = p.Key.Substring(6).TrimEnd(']');
                var sorted = items.ToList();
                sorted.Sort((a, b) => Compare(a[field], (string)b[field]));
                if (p.Value.ToUpper() == "DESC") sorted.Reverse();
                items = sorted;
            }
            return Page(items, q);
        }

        static string Get(Dictionary<string, string> q, string name)
        {
            string value;
            return q.TryGetValue(name, out value) ? value : "";
        }

        JObject ListsGet(Dictionary<string, string> q)
        {
            var lists = store["lists"].Where(l => (string)l["IBLOCK_TYPE_ID"] == Get(q, "IBLOCK_TYPE_ID"))
                .Select(l => new JObject(((JObject)l).Properties().Where(p => p.Name != "fields" && p.Name != "elements")));
            return Page(lists, q);
        }

        JObject WithList(Dictionary<string, string> q, Func<JObject, JObject> call)
        {
            JObject list = (JObject)store["lists"].FirstOrDefault(l => (string)l["ID"] == Get(q, "IBLOCK_ID") && (string)l["IBLOCK_TYPE_ID"] == Get(q, "IBLOCK_TYPE_ID"));
            return list == null ? Error("ERROR_IBLOCK_NOT_FOUND", "Iblock not found") : call(list);
        }

        /// <summary>The values of an element's field as text: NAME plain, PROPERTY_n keyed by value id.</summary>
        static IEnumerable<string> Values(JToken value)
        {
            if (value == null) return new string[0];
            if (value is JObject) return ((JObject)value).Properties().Select(p => (string)p.Value);
            return new[] { (string)value };
        }

        JObject ElementGet(JObject list, Dictionary<string, string> q)
        {
            IEnumerable<JToken> elements = list["elements"];
            foreach (var filter in q.Where(p => p.Key.StartsWith("FILTER[")))
            {
                string field = filter.Key.Substring(7).TrimEnd(']');
                elements = elements.Where(e => Values(e[field]).Contains(filter.Value));
            }
            return Page(elements, q);
        }

        JObject ElementSave(JObject list, Dictionary<string, string> q, string id)
        {
            var elements = (JArray)list["elements"];
            JObject element;
            if (id == null)
            {
                element = new JObject { ["ID"] = (elements.Select(e => (int)e["ID"]).DefaultIfEmpty(0).Max() + 1).ToString(), ["IBLOCK_ID"] = list["ID"], ["CODE"] = Get(q, "ELEMENT_CODE") };
            }
            else
            {
                element = (JObject)elements.FirstOrDefault(e => (string)e["ID"] == id);
                if (element == null) return Error("ERROR_ELEMENT_NOT_FOUND", "Element not found");
                element = (JObject)element.DeepClone();
            }
            // As the portal does, the fields sent replace all the element's fields
            foreach (JProperty field in ((JObject)list["fields"]).Properties())
            {
                string value = Get(q, "fields[" + field.Name + "]").Trim();
                if (value == "" && (string)field.Value["IS_REQUIRED"] == "Y")
                    return Error("ERROR_ELEMENT_FIELD_VALUE", "Поле \"" + field.Value["NAME"] + "\" обязательно для заполнения");
                if (!field.Name.StartsWith("PROPERTY_")) element[field.Name] = value;
                else if (value == "") element.Remove(field.Name);
                else element[field.Name] = new JObject { [(++valueId).ToString()] = value };
            }
            if (id == null) elements.Add(element);
            else elements.First(e => (string)e["ID"] == id).Replace(element);
            return new JObject { ["result"] = id == null ? (JToken)(int)element["ID"] : true };
        }

        /// <summary>The portal's paging: 50 a page from start, next while more remain.</summary>
        static JObject Page(IEnumerable<JToken> all, Dictionary<string, string> q)
        {
            List<JToken> items = all.ToList();
            int start;
            int.TryParse(Get(q, "start"), out start);
            var answer = new JObject { ["result"] = new JArray(items.Skip(start).Take(50)), ["total"] = items.Count };
            if (start + 50 < items.Count) answer["next"] = start + 50;
            return answer;
        }
    }
}
