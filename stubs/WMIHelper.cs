// Stand-in for the WMI library ORMi (WMI is Windows-only), with the names that WMI.cs uses. Instances
// come from a text file at the path in WMI_DATA: one block per instance, headed by its WMI class name
// in brackets, then "Property=value" lines; a property repeated in a block gives an array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ORMi
{
    [AttributeUsage(AttributeTargets.Class)]
    public class WMIClass : Attribute
    {
        public WMIClass(string name) { Name = name; }

        public string Name { get; }
    }

    public class WMIInstance
    {
    }

    public class WMIHelper
    {
        public WMIHelper(string scope)
        {
        }

        public IEnumerable<T> Query<T>() where T : new()
        {
            string className = "[" + ((WMIClass)Attribute.GetCustomAttribute(typeof(T), typeof(WMIClass))).Name + "]";
            string path = Environment.GetEnvironmentVariable("WMI_DATA") ?? "";
            List<List<string[]>> blocks = new List<List<string[]>>();
            List<string[]> block = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("["))
                {
                    block = text == className ? new List<string[]>() : null;
                    if (block != null) blocks.Add(block);
                }
                else if (block != null && text.Contains("="))
                {
                    block.Add(text.Split(new[] { '=' }, 2).Select(s => s.Trim()).ToArray());
                }
            }
            return blocks.Select(properties =>
            {
                T instance = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    string[] values = properties.Where(p => p[0] == property.Name).Select(p => p[1]).ToArray();
                    if (values.Length > 0)
                    {
                        property.SetValue(instance, property.PropertyType == typeof(string[])
                            ? values : Convert.ChangeType(values.Last(), property.PropertyType));
                    }
                }
                return instance;
            }).ToList();
        }

        public T QueryFirstOrDefault<T>() where T : new()
        {
            return Query<T>().FirstOrDefault();
        }
    }
}
