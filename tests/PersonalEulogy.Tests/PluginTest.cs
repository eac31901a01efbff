using System;
using System.IO;
using PersonalEulogy;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalEulogy.Tests
{
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter previousOut = Console.Out;

        protected PluginTest()
        {
            Console.SetOut(log);
            Host.Reset();
        }

        protected string Log => log.ToString();

        protected static Plugin Load()
        {
            return Host.LoadPlugin<Plugin>();
        }

        public void Dispose()
        {
            Host.Reset();
            Console.SetOut(previousOut);
        }
    }
}
