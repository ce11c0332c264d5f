// Stand-in for the Silverlight plug-in in a web page: starts the app in this console, feeds it the
// inputs given on the command line and prints the screen after each.
using System;
using System.Linq;
using System.Windows;

namespace Host
{
    static class Program
    {
        /// <summary>Arguments: [--size WxH] [QUERY] [INPUT ...]; an INPUT is a key chord, click:TEXT,
        /// type:TEXT, drop:PATH, select:[LIST:]N, mouse:KIND:NAME (down, up, move, enter, leave) or wait:MS.</summary>
        static void Main(string[] args)
        {
            var size = args.Length > 1 && args[0] == "--size" ? args[1].Split('x').Select(double.Parse).ToArray() : new[] { 1024.0, 768.0 };
            var inputs = args.Skip(args.Length > 1 && args[0] == "--size" ? 2 : 0).ToList();
            var query = inputs.Count > 0 && !inputs[0].Split('=')[0].Contains(':') && inputs[0].Contains('=') ? inputs[0] : "";
            var host = PluginHost.Start(() => new ComicTool.App(), query, size[0], size[1]);
            host.Pump();
            Console.WriteLine(host.Screen());
            foreach (var input in inputs.Skip(query.Length > 0 ? 1 : 0))
            {
                Console.WriteLine("> " + input);
                var part = input.Split(':', 2);
                switch (part[0])
                {
                    case "click":
                        if (!host.Click(part[1]))
                            Console.WriteLine("no enabled button " + part[1]);
                        break;
                    case "type": host.Type(part[1]); break;
                    case "drop": host.Drop(part[1]); break;
                    case "select":
                        var select = part[1].Split(':').Select(int.Parse).ToArray();
                        host.Select(select.Last(), select.Length > 1 ? select[0] : 0);
                        break;
                    case "wait": host.Pump(() => false, int.Parse(part[1])); break;
                    case "mouse":
                        var mouse = part[1].Split(':');
                        host.Mouse(mouse[0], (UIElement)host.Root.FindName(mouse[1]), new Point(10, 10));
                        break;
                    default: host.Key(input); break;
                }
                host.Pump();
                Console.WriteLine(host.Screen());
            }
        }
    }
}
