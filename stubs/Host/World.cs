// Runs the game's processes inside one process: a dedicated server world and one world per client, each an
// AssemblyLoadContext with its own copy of the engine stand-in, the woven game and the scenes, so every static
// is per process as in the real game. The session ticks them in lockstep and passes their messages between frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Host
{
    public class World
    {
        static readonly string Folder = AppContext.BaseDirectory;

        class Context : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name == "Multiplayer") return LoadFromStream(new MemoryStream(Weaver.Woven(Path.Combine(Folder, "Multiplayer.dll"), Path.Combine(Folder, "Stubs.dll"))));
                if (name.Name == "Stubs" || name.Name == "Example") return LoadFromAssemblyPath(Path.Combine(Folder, name.Name + ".dll"));
                return null;
            }
        }

        readonly Context context = new Context();
        readonly List<Assembly> assemblies;
        public readonly string Name;
        public readonly int ConnectionId;

        /// <summary>scenes names the type whose static Register() registers the scene builders, as "Type, Assembly".</summary>
        public World(string name, int connectionId, string scenes, Action<string> log)
        {
            Name = name;
            ConnectionId = connectionId;
            string[] parts = scenes.Split(',', StringSplitOptions.TrimEntries);
            Assembly scenesAssembly = context.LoadFromAssemblyName(new AssemblyName(parts[1]));
            assemblies = new[] { "Stubs", "Multiplayer" }.Select(a => context.LoadFromAssemblyName(new AssemblyName(a))).Append(scenesAssembly).ToList();
            Type("UnityEngine.Engine").GetField("LogSink").SetValue(null, log);
            scenesAssembly.GetType(parts[0]).GetMethod("Register").Invoke(null, null);
        }

        public Type Type(string fullName) => assemblies.Select(a => a.GetType(fullName)).First(t => t != null);

        public object Call(string type, string method, params object[] args)
        {
            try { return Type(type).GetMethod(method).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public object Static(string type, string member) =>
            (object)Type(type).GetField(member)?.GetValue(null) ?? Type(type).GetProperty(member).GetValue(null);

        /// <summary>A field or property of an object, private ones too, as the inspector shows them.</summary>
        public static object Member(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                if (t.GetField(name, flags) is FieldInfo f) return f.GetValue(target);
                if (t.GetProperty(name, flags) is PropertyInfo p) return p.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        public void SetStatic(string type, string member, object value) => Type(type).GetField(member).SetValue(null, value);

        /// <summary>The active objects of the scene of that type, in scene order.</summary>
        public dynamic[] FindAll(string type) =>
            ((Array)Type("UnityEngine.Object").GetMethod("FindObjectsOfType").MakeGenericMethod(Type(type)).Invoke(null, null)).Cast<object>().ToArray();

        public dynamic Find(string type) => FindAll(type).FirstOrDefault();

        /// <summary>An axis value, or with no value a key or button pressed for the next frame.</summary>
        public void Input(string name, float value = 0) => Call("UnityEngine.Engine", "Feed", name, value);

        public void Load(string scene) => Call("UnityEngine.Engine", "LoadSceneNow", scene);
        public void Tick() => Call("UnityEngine.Engine", "Tick");
        internal List<object[]> TakeOutbox() => (List<object[]>)Call("Mirror.Transport", "TakeOutbox");
        internal void Deliver(int from, object[] message) => Call("Mirror.Transport", "Deliver", from, message);
    }

    public class Session
    {
        readonly string scenes;
        readonly Action<World> setup;
        int nextConnectionId = 1;
        public readonly World Server;
        /// <summary>The engine's fixed frame time, read from the server world.</summary>
        public readonly float FrameTime;
        public readonly List<World> Clients = new List<World>();
        public readonly List<string> Log = new List<string>();
        public bool Echo;

        /// <summary>Starts the dedicated server on the scene; setup runs in every new world before it starts.</summary>
        public Session(string scene, Action<World> setup = null, bool echo = false, string scenes = "Example.Scenes, Example")
        {
            this.scenes = scenes;
            this.setup = setup;
            Echo = echo;
            Server = NewWorld("server", 0);
            FrameTime = (float)Server.Static("UnityEngine.Engine", "FrameTime");
            Server.Call("Mirror.Transport", "StartServer", scene);
        }

        World NewWorld(string name, int id)
        {
            World world = new World(name, id, scenes, line => Write(name, line));
            setup?.Invoke(world);
            return world;
        }

        public void Write(string world, string line)
        {
            lock (Log) Log.Add("[" + world + "] " + line);
            if (Echo) Console.WriteLine("[" + world + "] " + line);
        }

        public World Connect(string name, Action<World> before = null)
        {
            World client = NewWorld(name, nextConnectionId++);
            before?.Invoke(client);
            Clients.Add(client);
            client.Call("Mirror.Transport", "Connect", client.ConnectionId);
            return client;
        }

        public void Disconnect(World client)
        {
            Clients.Remove(client);
            Server.Deliver(client.ConnectionId, new object[] { "disconnect" });
        }

        public void StopServer()
        {
            Server.Call("Mirror.Transport", "StopServer");
            Clients.Clear();
        }

        public void Step()
        {
            Server.Tick();
            Route(Server);
            foreach (World client in Clients.ToList())
            {
                client.Tick();
                Route(client);
            }
        }

        void Route(World from)
        {
            foreach (object[] message in from.TakeOutbox())
            {
                object[] body = message.Skip(1).ToArray();
                if (from != Server) Server.Deliver(from.ConnectionId, body);
                else Clients.FirstOrDefault(c => c.ConnectionId == (int)message[0])?.Deliver(0, body);
            }
        }

        public void Run(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameTime); frames > 0; frames--) Step();
        }

        /// <summary>Runs until the condition holds; false when it did not within the time.</summary>
        public bool RunUntil(Func<bool> condition, float seconds)
        {
            for (int frames = (int)Math.Round(seconds / FrameTime); frames > 0; frames--)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        /// <summary>RunUntil for what waits on the backend: each frame also gives a real moment to its answers.</summary>
        public bool WaitFor(Func<bool> condition, float seconds = 20)
        {
            return RunUntil(() =>
            {
                System.Threading.Thread.Sleep(2);
                return condition();
            }, seconds);
        }

        public bool Logged(string text) { lock (Log) return Log.Any(line => line.Contains(text)); }
    }
}
