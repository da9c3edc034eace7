using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameHost;
using HarmonyLib;
using Jotunn.Entities;
using Xunit;

namespace Innangard.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsWithEveryCommandOnTheConsoleAndEveryPatchOnItsTarget()
        {
            GameStart.Start(Path.Combine(Path.GetTempPath(), "innangard-start-" + Guid.NewGuid().ToString("N")), "Test", "Tester");
            try
            {
                foreach (ConsoleCommand command in InnangardPlugin.Commands)
                {
                    Assert.True(Terminal.commands.ContainsKey(command.Name.ToLowerInvariant()), command.Name + " is not on the console");
                }

                // Every patch class of the assembly, found among the patches on the patched methods.
                var patching = new HashSet<Type>();
                foreach (MethodBase target in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(target);
                    foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    {
                        patching.Add(patch.PatchMethod.DeclaringType);
                    }
                }
                foreach (Type type in typeof(InnangardPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)))
                {
                    Assert.True(patching.Contains(type), type.FullName + " patched nothing");
                }
            }
            finally
            {
                GameStart.Stop();
            }
        }
    }
}
