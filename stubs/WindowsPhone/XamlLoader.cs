// Stands in for the phone's XAML parser: builds the elements of a page or application from its
// XAML, sets their attributes, wires their events to the component's handlers and fills their
// property elements and content. Resources, styles, layout and attached properties are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Xml.Linq;

namespace WindowsPhone
{
    internal static class XamlLoader
    {
        internal const string X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        /// <summary>
        /// Builds the element onto target, or onto a new object of the element's type when target
        /// is null; names go into the namescope of the component where it is an element.
        /// </summary>
        internal static object Build(XElement element, object component, object target)
        {
            Type type = target != null ? target.GetType() : Resolve(element.Name, component);
            if (type == typeof(string))
                return element.Value;
            object built = target ?? Activator.CreateInstance(type);
            var template = built as DataTemplate;
            if (template != null)
            {
                template.Content = element.Elements().First();
                template.Component = component;
                return built;
            }
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                // Attributes whose name has a dot, such as attached properties, are skipped here,
                // while the phone's parser sets them.
                if (attribute.IsNamespaceDeclaration || name.Contains("."))
                    continue;
                if (attribute.Name.NamespaceName == X)
                {
                    if (name == "Name" && target == null)
                        Name(built, attribute.Value, component);
                    continue;
                }
                EventInfo handler = type.GetEvent(name);
                if (handler != null)
                {
                    handler.AddEventHandler(built, Delegate.CreateDelegate(handler.EventHandlerType, component, attribute.Value));
                    continue;
                }
                PropertyInfo property = type.GetProperty(name);
                // An attribute that names no event and no settable property is skipped silently
                // here, while the phone's parser reports a parse error for an unknown attribute.
                if (property == null || property.GetSetMethod() == null)
                    continue;
                // Of the markup extensions only Binding is kept, and only its path is read; other
                // extensions, such as StaticResource, leave the property unset. The phone resolves
                // them.
                if (attribute.Value.StartsWith("{Binding"))
                    ((FrameworkElement)built).Bind(property, attribute.Value.Substring(8).TrimEnd('}').Replace("Path=", string.Empty).Trim());
                else if (!attribute.Value.StartsWith("{"))
                    property.SetValue(built, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
            }
            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains("."))
                {
                    PropertyInfo property = type.GetProperty(name.Substring(name.IndexOf('.') + 1));
                    if (property == null)
                        continue;
                    foreach (XElement item in child.Elements())
                    {
                        Add(built, property, Build(item, component, null));
                    }
                }
                else
                {
                    var content = type.GetCustomAttribute<ContentPropertyAttribute>();
                    if (content != null)
                        Add(built, type.GetProperty(content.Name), Build(child, component, null));
                }
            }
            return built;
        }

        static void Name(object built, string name, object component)
        {
            var element = built as FrameworkElement;
            if (element != null)
                element.Name = name;
            var scope = component as FrameworkElement;
            if (scope != null)
                scope.Names[name] = built;
        }

        static void Add(object parent, PropertyInfo property, object value)
        {
            if (property.GetSetMethod() != null)
                property.SetValue(parent, value);
            else
                ((IList)property.GetValue(parent)).Add(value);
            var child = value as FrameworkElement;
            if (child != null && parent is FrameworkElement)
                child.Parent = (FrameworkElement)parent;
        }

        static Type Resolve(XName name, object component)
        {
            string[] namespaces = name.NamespaceName == Presentation
                ? new[] { "System.Windows.Controls", "System.Windows" }
                : new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            var assemblies = new[] { typeof(XamlLoader).Assembly, component.GetType().Assembly, typeof(string).Assembly };
            foreach (string ns in namespaces)
            {
                foreach (Assembly assembly in assemblies)
                {
                    Type type = assembly.GetType(ns + "." + name.LocalName);
                    if (type != null)
                        return type;
                }
            }
            throw new InvalidOperationException("Unknown XAML element " + name);
        }
    }
}
