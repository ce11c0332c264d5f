// Stand-in for Silverlight's XAML reader and bindings: builds the element tree of an embedded
// XAML file into its component, and keeps one-way bindings up to date.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows
{
    class Xaml
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly Dictionary<string, Type> types = typeof(Xaml).Assembly.GetExportedTypes().ToDictionary(t => t.Name);
        readonly object component;
        readonly Dictionary<string, object> names;
        readonly FrameworkElement templatedParent;
        readonly List<object> stack = new List<object>();

        internal Xaml(object component, Dictionary<string, object> names, FrameworkElement templatedParent)
        {
            this.component = component;
            this.names = names;
            this.templatedParent = templatedParent;
            stack.Add(templatedParent);
        }

        internal static XElement Resource(Assembly assembly, string path)
        {
            return XDocument.Load(assembly.GetManifestResourceStream(path)).Root;
        }

        internal static object Default(Type t)
        {
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }

        internal static object To(object v, Type t)
        {
            if (v == null)
                return Default(t);
            if (t.IsInstanceOfType(v))
                return v;
            if (t.IsEnum)
                return Enum.Parse(t, v.ToString());
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        Type TypeOf(XName name)
        {
            var ns = name.NamespaceName;
            if (!ns.StartsWith("clr-namespace:"))
                return types[name.LocalName];
            var parts = ns.Substring(14).Split(new[] { ";assembly=" }, StringSplitOptions.None);
            var assembly = parts.Length > 1 ? Assembly.Load(parts[1]) : component.GetType().Assembly;
            return assembly.GetType(parts[0] + "." + name.LocalName, true);
        }

        internal object Create(XElement x)
        {
            var o = Activator.CreateInstance(TypeOf(x.Name));
            Fill(o, x);
            return o;
        }

        internal void Fill(object o, XElement x)
        {
            stack.Add(o);
            var type = o.GetType();
            // Attribute names containing a dot, such as Grid.Row, are skipped here, whereas
            // Silverlight's XAML reader applies them as attached properties.
            foreach (var a in x.Attributes().Where(a => !a.IsNamespaceDeclaration && !a.Name.LocalName.Contains('.')))
            {
                var ev = type.GetEvent(a.Name.LocalName);
                var p = type.GetProperty(a.Name.LocalName);
                if (a.Name == X + "Name")
                {
                    if (names != null)
                        names[a.Value] = o;
                    if (type.GetProperty("Name") != null)
                        type.GetProperty("Name").SetValue(o, a.Value);
                }
                else if (ev != null)
                    ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, component,
                        component.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)));
                else if (p != null)
                    Set(o, p, a.Value, x);
            }
            if (o is FrameworkTemplate)
                ((FrameworkTemplate)o).Xml = x.Elements().First();
            else
            {
                var content = type.GetCustomAttribute<ContentPropertyAttribute>();
                foreach (var c in x.Elements())
                {
                    var dot = c.Name.LocalName.IndexOf('.');
                    var p = type.GetProperty(dot >= 0 ? c.Name.LocalName.Substring(dot + 1) : content == null ? "" : content.Name);
                    foreach (var e in dot >= 0 ? c.Elements() : new[] { c })
                        Put(o, p, e);
                }
            }
            stack.RemoveAt(stack.Count - 1);
        }

        void Put(object o, PropertyInfo p, XElement e)
        {
            var v = Create(e);
            var current = o is ResourceDictionary ? o : p == null ? ((FrameworkElement)o).Groups : p.GetValue(o);
            if (current is ResourceDictionary)
                ((ResourceDictionary)current)[(string)e.Attribute(X + "Key") ?? (object)((Style)v).TargetType] = v;
            else if (current is IList && (p == null || p.GetSetMethod() == null))
                ((IList)current).Add(v);
            else
                p.SetValue(o, v);
        }

        void Set(object o, PropertyInfo p, string value, XElement x)
        {
            var v = value.StartsWith("{") ? Extension(value) : value;
            var b = v as Bind;
            if (b != null)
            {
                b.Target = (FrameworkElement)o;
                b.Prop = p;
                if (b.Parameter is Bind)
                    ((Bind)b.Parameter).Target = b.Target;
                b.Target.Bindings.Add(b);
                b.Update();
            }
            else if (p.PropertyType == typeof(Type))
            {
                var i = value.IndexOf(':');
                p.SetValue(o, TypeOf((i < 0 ? x.GetDefaultNamespace() : x.GetNamespaceOfPrefix(value.Substring(0, i))) + value.Substring(i + 1)));
            }
            else
                p.SetValue(o, To(v, p.PropertyType));
        }

        /// <summary>Reads {Binding Path, Converter=..., ConverterParameter=..., ElementName=...},
        /// {StaticResource key} and {TemplateBinding Property}.</summary>
        object Extension(string value)
        {
            var body = value.Substring(1, value.Length - 2).Trim() + " ";
            var kind = body.Substring(0, body.IndexOf(' '));
            var args = new List<string>();
            int depth = 0, start = kind.Length;
            for (int i = start; i < body.Length; i++)
            {
                depth += body[i] == '{' ? 1 : body[i] == '}' ? -1 : 0;
                if (depth == 0 && (body[i] == ',' || i == body.Length - 1))
                {
                    args.Add(body.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            if (kind == "StaticResource")
                return FindResource(args[0]);
            var b = new Bind { Source = kind == "TemplateBinding" ? templatedParent : null };
            foreach (var a in args.Where(a => a.Length > 0))
            {
                var eq = a.IndexOf('=');
                var v = eq < 0 ? a : a.Substring(eq + 1).Trim();
                var arg = v.StartsWith("{") ? Extension(v) : v;
                // Keys other than these four, including Mode, are ignored, so every binding stays
                // one-way; Silverlight's Binding also accepts Mode=TwoWay and pushes target
                // changes back to the source.
                switch (eq < 0 ? "Path" : a.Substring(0, eq).Trim())
                {
                    case "Path": b.Path = v; break;
                    case "ElementName": b.ElementName = v; break;
                    case "Converter": b.Converter = (IValueConverter)arg; break;
                    case "ConverterParameter": b.Parameter = arg; break;
                }
            }
            return b;
        }

        object FindResource(string key)
        {
            object v;
            foreach (var o in Enumerable.Reverse(stack))
                for (var e = o as UIElement; e != null; e = e.Up)
                    if (e is FrameworkElement && ((FrameworkElement)e).Resources.TryGetValue(key, out v))
                        return v;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// A one-way binding: the source is the DataContext, a named element or the templated
        /// parent; every object along the path is watched for changes of its step.
        /// </summary>
        internal class Bind
        {
            internal FrameworkElement Target;
            internal PropertyInfo Prop;
            internal object Source, Parameter;
            internal string Path = "", ElementName;
            internal IValueConverter Converter;
            Action unhook = delegate { };

            internal void Update()
            {
                unhook();
                unhook = delegate { };
                object v, p = Parameter;
                if (Eval(out v) && (!(p is Bind) || ((Bind)p).Eval(out p)))
                    Prop.SetValue(Target, To(Converter == null ? v : Converter.Convert(v, Prop.PropertyType, p, CultureInfo.CurrentCulture), Prop.PropertyType));
            }

            bool Eval(out object v)
            {
                v = Source ?? (ElementName == null ? Target.DataContext : Target.FindName(ElementName));
                if (v == null)
                    return false;
                foreach (var step in Path.Split('.', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (v == null)
                        break;
                    Watch(v, step);
                    // A path step that names no property makes GetProperty return null and this
                    // line throw, whereas a failed Silverlight binding leaves the target unset
                    // without an exception.
                    v = v.GetType().GetProperty(step).GetValue(v);
                }
                return true;
            }

            void Watch(object o, string step)
            {
                var n = o as INotifyPropertyChanged;
                if (n != null && Prop != null)
                {
                    PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName == step) Update(); };
                    n.PropertyChanged += h;
                    unhook += () => n.PropertyChanged -= h;
                }
                var d = o as DependencyObject;
                if (d != null && Prop != null)
                {
                    Action<string> h = s => { if (s == step) Update(); };
                    d.Changed += h;
                    unhook += () => d.Changed -= h;
                }
            }
        }
    }
}
