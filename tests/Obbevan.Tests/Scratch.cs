using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Obbevan.Tests
{
    public class Scratch
    {
        readonly ITestOutputHelper output;
        public Scratch(ITestOutputHelper output) { this.output = output; }
        [Fact]
        public void Explore()
        {
            var g = Host.Run(0);
            g.Spawn(new Vector3(0, 0, 10), 1000);
            g.Aim(Vector3.forward);
            g.Hold(Button.Primary, 1);
            g.Hold(Button.Secondary, 0.5f); g.Wait(1);
            g.Hold(Button.Utility, 0.1f); g.Wait(1);
            g.Hold(Button.Special, 0.1f); g.Wait(0.3f); g.Hold(Button.Secondary, 0.1f); g.Wait(1.5f);
            g.Wait(8);
            g.Hold(Button.Equipment, 0.1f); g.Wait(1); g.Hold(Button.Equipment, 0.1f); g.Wait(3);
            foreach (var e in Engine.Errors.Select(e => e.ToString()).Distinct().Take(10)) output.WriteLine(e);
            output.WriteLine("errors: " + Engine.Errors.Count);
        }
    }
}
