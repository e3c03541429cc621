// Does Mirror's weaver's job for the stand-in: gives every [Command] and [ClientRpc] method of the game a prologue
// that hands the call to Mirror.NetworkBehaviour.Route, which sends it to the other side instead of running it here,
// and every [Server] method one that warns and returns the default value where the server is not active.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Host
{
    public static class Weaver
    {
        static readonly Dictionary<string, byte[]> woven = new Dictionary<string, byte[]>();

        public static byte[] Woven(string gamePath, string stubsPath)
        {
            lock (woven)
            {
                if (!woven.TryGetValue(gamePath, out byte[] bytes)) woven[gamePath] = bytes = Weave(gamePath, stubsPath);
                return bytes;
            }
        }

        static byte[] Weave(string gamePath, string stubsPath)
        {
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(Path.GetDirectoryName(gamePath));
            using ModuleDefinition stubs = ModuleDefinition.ReadModule(stubsPath);
            using ModuleDefinition game = ModuleDefinition.ReadModule(gamePath, new ReaderParameters { AssemblyResolver = resolver });
            MethodReference route = game.ImportReference(stubs.GetType("Mirror.NetworkBehaviour").Methods.Single(m => m.Name == "Route"));
            MethodReference serverActive = game.ImportReference(stubs.GetType("Mirror.NetworkServer").Properties.Single(p => p.Name == "active").GetMethod);
            MethodReference logWarning = game.ImportReference(stubs.GetType("UnityEngine.Debug").Methods.Single(m => m.Name == "LogWarning"));
            // Only these three attributes are woven; Mirror's weaver also generates code for
            // [SyncVar] fields and for [TargetRpc] and [Client] methods.
            string[] attributes = { "Mirror.CommandAttribute", "Mirror.ClientRpcAttribute", "Mirror.ServerAttribute" };
            foreach (MethodDefinition method in game.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody && m.CustomAttributes
                .Any(a => attributes.Contains(a.AttributeType.FullName))))
            {
                method.Body.SimplifyMacros();
                ILProcessor il = method.Body.GetILProcessor();
                Instruction first = method.Body.Instructions[0];
                List<Instruction> prologue = new List<Instruction>();
                if (method.CustomAttributes.Any(a => a.AttributeType.FullName == "Mirror.ServerAttribute"))
                {
                    prologue.AddRange(new[]
                    {
                        il.Create(OpCodes.Call, serverActive), il.Create(OpCodes.Brtrue, first),
                        il.Create(OpCodes.Ldstr, "[Server] function '" + method.FullName + "' called when server was not active"),
                        il.Create(OpCodes.Call, logWarning)
                    });
                    if (method.ReturnType.FullName != "System.Void")
                    {
                        VariableDefinition result = new VariableDefinition(method.ReturnType);
                        method.Body.Variables.Add(result);
                        method.Body.InitLocals = true;
                        prologue.Add(il.Create(OpCodes.Ldloc, result));
                    }
                    prologue.Add(il.Create(OpCodes.Ret));
                }
                else
                {
                    prologue.AddRange(new[]
                    {
                        il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Ldstr, method.Name),
                        il.Create(OpCodes.Ldc_I4, method.Parameters.Count), il.Create(OpCodes.Newarr, game.TypeSystem.Object)
                    });
                    foreach (ParameterDefinition p in method.Parameters)
                    {
                        prologue.AddRange(new[] { il.Create(OpCodes.Dup), il.Create(OpCodes.Ldc_I4, p.Index), il.Create(OpCodes.Ldarg, p) });
                        // Each argument is boxed into an object array with no type check; Mirror's
                        // weaver writes each parameter with a generated writer and fails the build
                        // for a type it cannot serialize.
                        if (p.ParameterType.IsPrimitive || (p.ParameterType.FullName != "System.String" && p.ParameterType.Resolve().IsValueType))
                        {
                            prologue.Add(il.Create(OpCodes.Box, p.ParameterType));
                        }
                        prologue.Add(il.Create(OpCodes.Stelem_Ref));
                    }
                    prologue.AddRange(new[] { il.Create(OpCodes.Call, route), il.Create(OpCodes.Brfalse, first), il.Create(OpCodes.Ret) });
                }
                foreach (Instruction instruction in prologue) il.InsertBefore(first, instruction);
                method.Body.OptimizeMacros();
            }
            MemoryStream stream = new MemoryStream();
            game.Write(stream);
            return stream.ToArray();
        }
    }
}
