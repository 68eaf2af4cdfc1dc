// Stand-in for the Godot engine's C# API: only the members that src/ and example/ call, so the
// launcher compiles and runs without the engine. Nothing is drawn; example/ does the scene's part.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// Godot's GetAsText ignores the file cursor, and this one matches that by resetting Position
    /// to 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
    }

    public class Node
    {
        readonly List<Node> children = new List<Node>();
        readonly HashSet<string> groups = new HashSet<string>();
        SceneTree tree;

        public string Name { get; set; } = "";

        public virtual void _Ready()
        {
        }

        public SceneTree GetTree()
        {
            return tree;
        }

        public void AddChild(Node child)
        {
            children.Add(child);
            if (tree != null)
            {
                child.Enter(tree);
            }
        }

        // As Godot does on entering the tree: children are ready before their parent.
        internal void Enter(SceneTree sceneTree)
        {
            tree = sceneTree;
            foreach (var child in children)
            {
                child.Enter(sceneTree);
            }
            _Ready();
        }

        public void AddToGroup(string group)
        {
            groups.Add(group);
        }

        internal IEnumerable<Node> SelfAndDescendants()
        {
            return children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);
        }

        internal bool IsInGroup(string group)
        {
            return groups.Contains(group);
        }

        // "%Name" finds the node of that name below this one.
        public T GetNode<T>(string path) where T : Node
        {
            // Unlike Godot, where %Name reaches only a node marked unique in the same scene and a
            // path may name several nodes split by /, this stub strips the % and returns the first
            // descendant of type T with that name, depth first.
            string name = path.TrimStart('%');
            return SelfAndDescendants().Skip(1).OfType<T>().FirstOrDefault(n => n.Name == name)
                ?? throw new InvalidOperationException($"Node not found: \"{path}\".");
        }

        // Sets an exported field by name, as a scene does.
        public void Set(string property, object value)
        {
            // Godot's Set raises no exception for an unknown name. This stub throws
            // ArgumentException for any name that is not an exported field, and it never looks at
            // properties.
            FieldInfo field = GetType().GetField(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.GetCustomAttribute<ExportAttribute>() == null)
            {
                throw new ArgumentException($"No exported field \"{property}\" in {GetType().Name}.");
            }
            field.SetValue(this, value);
        }
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
    }

    public class VBoxContainer : CanvasItem
    {
    }

    public class Label : CanvasItem
    {
        public string Text { get; set; } = "";
    }

    public class ProgressBar : CanvasItem
    {
        public double Value { get; set; }
    }

    public class Button : CanvasItem
    {
        public event Action Pressed;

        public bool Disabled { get; set; }

        public bool ButtonPressed { get; set; }

        // A click, delivered through the main loop as Godot delivers input.
        public void Click()
        {
            if (!Visible || Disabled)
            {
                return;
            }
            if (this is CheckButton)
            {
                ButtonPressed = !ButtonPressed;
            }
            GetTree().Post(() => Pressed?.Invoke());
        }
    }

    public class CheckButton : Button
    {
    }

    public class SceneTree
    {
        readonly MainLoopContext context = new MainLoopContext();

        public SceneTree()
        {
            Root.Enter(this);
        }

        public Node Root { get; } = new Node();

        public bool QuitRequested { get; private set; }

        public void Quit(int exitCode = 0)
        {
            // exitCode is ignored here, where Godot ends the process with it. This stub only
            // raises the flag that stops Run and that example/ checks.
            QuitRequested = true;
        }

        public List<Node> GetNodesInGroup(string group)
        {
            return Root.SelfAndDescendants().Where(n => n.IsInGroup(group)).ToList();
        }

        internal void Post(Action action)
        {
            context.Post(_ => action(), null);
        }

        // Runs the main loop until no handler is still running or the tree quits. Continuations of
        // async handlers come back to this thread; an exception escaping one is printed as an error.
        public void Run()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                while (!QuitRequested && (context.Running > 0 || context.Queue.Count > 0))
                {
                    if (context.Queue.TryTake(out var work, 50))
                    {
                        try
                        {
                            work();
                        }
                        catch (Exception e)
                        {
                            GD.PushError(e.ToString());
                        }
                    }
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        class MainLoopContext : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            public int Running;

            public override void Post(SendOrPostCallback callback, object state)
            {
                Queue.Add(() => callback(state));
            }

            public override void OperationStarted()
            {
                Interlocked.Increment(ref Running);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref Running);
            }
        }
    }

    public static class GD
    {
        public static void Print(params object[] what)
        {
            Console.WriteLine(string.Concat(what));
        }

        public static void PushError(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
        }
    }

    public static class OS
    {
        public static string GetName()
        {
            // Godot also names other systems, such as macOS or Android. This stub gives Linux for
            // every system except Windows.
            return OperatingSystem.IsWindows() ? "Windows" : "Linux";
        }
    }

    public static class ProjectSettings
    {
        // res:// is the running program's folder; user:// is Godot's user data folder on Linux.
        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://"))
            {
                return Path.Combine(AppContext.BaseDirectory, path.Substring(6));
            }
            if (path.StartsWith("user://"))
            {
                string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                {
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                }
                string user = Directory.CreateDirectory(Path.Combine(data, "godot", "app_userdata", "Launcher")).FullName;
                return Path.Combine(user, path.Substring(7));
            }
            return path;
        }
    }

    public class FileAccess : IDisposable
    {
        public enum ModeFlags
        {
            Read = 1,
            Write = 2,
        }

        readonly FileStream stream;

        FileAccess(FileStream stream)
        {
            this.stream = stream;
        }

        // Null when the file can't be opened, as in Godot.
        public static FileAccess Open(string path, ModeFlags flags)
        {
            try
            {
                return new FileAccess(flags == ModeFlags.Write
                    ? new FileStream(ProjectSettings.GlobalizePath(path), FileMode.Create, System.IO.FileAccess.Write)
                    : new FileStream(ProjectSettings.GlobalizePath(path), FileMode.Open, System.IO.FileAccess.Read));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static bool FileExists(string path)
        {
            return File.Exists(ProjectSettings.GlobalizePath(path));
        }

        public string GetAsText()
        {
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }

        public ulong Get64()
        {
            // With fewer than eight bytes left, BinaryReader throws EndOfStreamException here,
            // where Godot's Get64 does not throw.
            return new BinaryReader(stream).ReadUInt64();
        }

        public void Store64(ulong value)
        {
            new BinaryWriter(stream).Write(value);
        }

        public void Close()
        {
            stream.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
