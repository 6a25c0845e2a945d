/*
 * Builds a replacement for a loaded method by reading its definition from the assembly file with
 * Mono.Cecil, copying its body into a MonoMod DynamicMethodDefinition and generating it. Build
 * finds the matching definition and counts the stfld instructions on the named field, going on
 * only when there is exactly one. CopyBody then clones the locals, instructions and exception
 * handlers, swapping that stfld for a callvirt to the setter. Results come back through the return
 * value and two out parameters. A method is returned on success; otherwise null is returned with
 * why set on failure, or with notNeeded set when the field is never written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;

namespace ShamanUnofficialPatch
{
    // Rebuilds a method so that its one write to a given field becomes a call to a
    // property setter instead. The method's instructions, locals and exception
    // handlers are copied from the DLL on disk, so nothing is written out by hand;
    // only that single write is changed.
    internal static class FieldToPropertyReEmit
    {
        /// <summary>Shaman's method, with its write to the field turned into a setter call.</summary>
        /// <param name="original">The method, as it is loaded now.</param>
        /// <param name="assemblyPath">The DLL on disk that the method's instructions are read from.</param>
        public static MethodInfo Build(MethodInfo original, string assemblyPath,
            string typeFullName, string fieldName, MethodInfo setter, out string why, out bool notNeeded)
        {
            // Both outs are set up front, so every return path, the catch included, leaves them
            // defined.
            why = null;
            notNeeded = false;

            // Build never throws: any exception from reading, copying or generating ends in the
            // catch, which returns null with why set.
            try
            {
                if (string.IsNullOrEmpty(assemblyPath) || !System.IO.File.Exists(assemblyPath))
                {
                    why = "the installed ShamanMod.dll was not found";
                    return null;
                }

                // The module read from disk is disposed when this block ends, after Generate has
                // run inside it.
                using (ModuleDefinition module = ModuleDefinition.ReadModule(assemblyPath))
                {
                    // Matched on name and parameter count, and confirmed by the metadata
                    // token, so the right overload is taken.
                    TypeDefinition type = module.GetType(original.DeclaringType.FullName.Replace('+', '/'));
                    MethodDefinition src = type?.Methods.FirstOrDefault(m =>
                        m.Name == original.Name
                        && m.Parameters.Count == original.GetParameters().Length
                        && m.MetadataToken.ToInt32() == original.MetadataToken);
                    // A method with no body, such as an abstract or extern one, has nothing to
                    // copy.
                    if (src == null || !src.HasBody)
                    {
                        why = original.Name + " not found in the DLL on disk";
                        return null;
                    }

                    // Writes are counted with IsStore, the same test CopyBody uses to pick the
                    // instruction it swaps, so the count and the swap always agree.
                    int writes = src.Body.Instructions.Count(i => IsStore(i, typeFullName, fieldName));
                    if (writes == 0)
                    {
                        // The method no longer writes the field, so there is nothing to change.
                        notNeeded = true;
                        return null;
                    }
                    if (writes != 1)
                    {
                        // Guessing which of several writes is meant would be worse than
                        // skipping it.
                        why = $"{original.Name} stores {typeFullName}.{fieldName} {writes} times, not once (a different version?)";
                        return null;
                    }

                    // Example name: ItemDisplays_Foo_rebuilt. The return type and parameter types
                    // are taken from the loaded method; the copy is static, so an instance method's
                    // instance comes first, as it sits on the stack at its call sites.
                    var parameters = original.GetParameters().Select(p => p.ParameterType);
                    var dmd = new DynamicMethodDefinition(original.DeclaringType.Name + "_" + original.Name + "_rebuilt",
                        original.ReturnType, (original.IsStatic ? parameters : parameters.Prepend(original.DeclaringType)).ToArray());
                    CopyBody(src, dmd, typeFullName, fieldName, setter);
                    // Generate compiles the copied body into the MethodInfo handed back to the
                    // caller.
                    return dmd.Generate();
                }
            }
            catch (Exception e)
            {
                why = "rebuilding " + original.Name + " failed: " + e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Matches only stfld, so stsfld writes and field loads are never counted or swapped. The
        /// declaring type is compared by its full Cecil name, which uses '/' for nested types.
        /// </summary>
        private static bool IsStore(Instruction i, string typeFullName, string fieldName) =>
            i.OpCode == OpCodes.Stfld
            && i.Operand is FieldReference f
            && f.Name == fieldName
            && f.DeclaringType.FullName == typeFullName;

        // === copying a method body ===

        private static void CopyBody(MethodDefinition src, DynamicMethodDefinition dmd,
            string typeFullName, string fieldName, MethodInfo setter)
        {
            // The new body belongs to the DynamicMethodDefinition's module, so every type, field
            // and method reference taken from the source must be imported into that module before
            // use.
            Mono.Cecil.Cil.MethodBody body = dmd.Definition.Body;
            ModuleDefinition module = dmd.Module;
            // Copying these keeps locals zeroed as in the source and keeps the same stack limit;
            // the swap pops the same two values that stfld did.
            body.InitLocals = src.Body.InitLocals;
            body.MaxStackSize = src.Body.MaxStackSize;

            foreach (VariableDefinition v in src.Body.Variables)
            {
                // Locals are added in source order, so a local's Index in the source equals its
                // index here, which the VariableDefinition case below relies on.
                body.Variables.Add(new VariableDefinition(module.ImportReference(v.VariableType)));
            }

            // Every instruction of the original gets a matching one here, so that the
            // jumps - which carry their target as an instruction, not an index - can be
            // pointed at the new copy of that instruction once they all exist.
            var map = new Dictionary<Instruction, Instruction>();
            var withInstructionJumps = new List<Instruction>();
            foreach (Instruction srcIns in src.Body.Instructions)
            {
                var ins = Instruction.Create(OpCodes.Nop); // placeholder, replaced below
                ins.OpCode = srcIns.OpCode;
                ins.Offset = srcIns.Offset;

                switch (srcIns.Operand)
                {
                    case FieldReference f when IsStore(srcIns, typeFullName, fieldName):
                        // The write being turned into a setter call: the instance and the
                        // value are already on the stack, as the setter takes them.
                        ins.OpCode = OpCodes.Callvirt;
                        // Like stfld, callvirt throws on a null instance, so a null target fails
                        // the same way it did before the swap.
                        ins.Operand = module.ImportReference(setter);
                        break;
                    // Every other field, method and type operand is imported, because a Cecil
                    // reference belongs to the module it was read from.
                    case FieldReference f:
                        ins.Operand = module.ImportReference(f);
                        break;
                    case MethodReference m:
                        ins.Operand = module.ImportReference(m);
                        break;
                    case TypeReference t:
                        ins.Operand = module.ImportReference(t);
                        break;
                    case VariableDefinition v:
                        // Locals and parameters are matched by index to the new method's
                        // definitions.
                        ins.Operand = body.Variables[v.Index];
                        break;
                    case ParameterDefinition p:
                        // An instance method's parameters sit one further on, after its instance,
                        // whose Index is -1.
                        ins.Operand = dmd.Definition.Parameters[src.HasThis ? p.Index + 1 : p.Index];
                        break;
                    case Instruction _:
                    case Instruction[] _:
                        // At this point branch targets still point into the source body, and a
                        // forward target hasn't been copied yet, so remapping waits until the loop
                        // is done.
                        ins.Operand = srcIns.Operand; // remapped once all exist
                        withInstructionJumps.Add(ins);
                        break;
                    case CallSite _:
                        // The throw ends in Build's catch, so a method using calli is not rebuilt
                        // at all.
                        throw new NotSupportedException("indirect call sites are not supported");
                    default:
                        // Constants, strings and similar operands need no import and are copied as
                        // they are.
                        ins.Operand = srcIns.Operand;
                        break;
                }
                map[srcIns] = ins;
                body.Instructions.Add(ins);
            }

            foreach (Instruction ins in withInstructionJumps)
            {
                if (ins.Operand is Instruction target)
                {
                    // Every target is an instruction of the same source body, so map always holds
                    // it.
                    ins.Operand = map[target];
                }
                else
                {
                    var targets = (Instruction[])ins.Operand;
                    // Switch tables are remapped entry by entry, keeping their order.
                    ins.Operand = targets.Select(t => map[t]).ToArray();
                }
            }

            // The exception handlers are copied in their original order, pointed at the
            // new copies of their instructions.
            foreach (ExceptionHandler h in src.Body.ExceptionHandlers)
            {
                body.ExceptionHandlers.Add(new ExceptionHandler(h.HandlerType)
                {
                    TryStart = Map(map, h.TryStart),
                    TryEnd = Map(map, h.TryEnd),
                    HandlerStart = Map(map, h.HandlerStart),
                    HandlerEnd = Map(map, h.HandlerEnd),
                    FilterStart = Map(map, h.FilterStart),
                    CatchType = h.CatchType == null ? null : module.ImportReference(h.CatchType),
                });
            }
        }

        /// <summary>
        /// Null stays null, as with FilterStart on a catch handler or an end marker that Cecil
        /// leaves null at the end of the method.
        /// </summary>
        private static Instruction Map(Dictionary<Instruction, Instruction> map, Instruction i) =>
            i == null ? null : map[i];
    }
}
