/*
 * Stand-in for MonoMod.Utils' DynamicMethodDefinition (MonoMod isn't served here): a static method
 * whose body the caller writes as a Mono.Cecil definition, in a module of its own, and which
 * Generate turns into an ordinary loaded method.
 */
using System;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace MonoMod.Utils
{
    public class DynamicMethodDefinition
    {
        private const MethodAttributes Constructor = MethodAttributes.Public | MethodAttributes.HideBySig |
            MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;

        private readonly TypeDefinition type;

        public DynamicMethodDefinition(string name, Type returnType, Type[] parameterTypes)
        {
            Module = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll).MainModule;
            type = new TypeDefinition("", name, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed,
                Module.ImportReference(typeof(object)));
            Module.Types.Add(type);
            Definition = new MethodDefinition(name, MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig,
                Module.ImportReference(returnType));
            foreach (Type parameterType in parameterTypes)
            {
                Definition.Parameters.Add(new ParameterDefinition(Module.ImportReference(parameterType)));
            }
            type.Methods.Add(Definition);
        }

        public MethodDefinition Definition { get; }

        public ModuleDefinition Module { get; }

        // Writes the module to memory and loads it, so the method is an ordinary one that others can call.
        public MethodInfo Generate()
        {
            IgnoreAccessChecks();
            using var image = new MemoryStream();
            Module.Write(image);
            return Assembly.Load(image.ToArray()).GetType(type.FullName).GetMethod(Definition.Name);
        }

        // The body may use non-public members of the assemblies it references. The runtime lets it when
        // the module names each of them in an IgnoresAccessChecksToAttribute, which it defines itself.
        private void IgnoreAccessChecks()
        {
            var attribute = new TypeDefinition("System.Runtime.CompilerServices", "IgnoresAccessChecksToAttribute",
                TypeAttributes.Public | TypeAttributes.Sealed, Module.ImportReference(typeof(Attribute)));
            var ctor = new MethodDefinition(".ctor", Constructor, Module.ImportReference(typeof(void)));
            ctor.Parameters.Add(new ParameterDefinition(Module.ImportReference(typeof(string))));
            ILProcessor il = ctor.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, Module.ImportReference(typeof(Attribute).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)));
            il.Emit(OpCodes.Ret);
            attribute.Methods.Add(ctor);
            Module.Types.Add(attribute);

            foreach (AssemblyNameReference reference in Module.AssemblyReferences.ToArray())
            {
                var grant = new CustomAttribute(ctor);
                grant.ConstructorArguments.Add(new CustomAttributeArgument(ctor.Parameters[0].ParameterType, reference.Name));
                Module.Assembly.CustomAttributes.Add(grant);
            }
        }
    }
}
