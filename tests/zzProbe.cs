using System;
using UnityEngine;
using weltador;
using Xunit;
using Xunit.Abstractions;

namespace weltador.Tests
{
    public class zzProbe : zenderiaFXTestBase
    {
        readonly ITestOutputHelper o;
        public zzProbe(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Probe()
        {
            zenderiaFXTrail sample = new zenderiaFXTrail(0, 0, 0, 0, 1f, 6f, 0f, 1f, 0.2f, 0, 0, 0f);
            zenderiaFXTestParticle particle = new zenderiaFXTestParticle(0, new zenderiaFXParticle2ChildParam(0, 0f, 1f, 0f), sample);
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] {
                new zenderiaFXPlug(0f, 4f/60f, false, new zenderiaFXWork[] { new zenderiaFXWorkFixPos(new float[] { 1, 0, 0 }, null) },
                    new zenderiaFXObject[] { particle }, null, null) };
            zenderiaFXManager.Create("zenderiaFXTestScript");
            for (int f = 1; f <= 26; f++)
            {
                var d = StepDraws();
                string line = f + ":";
                foreach (var m in d) {
                    line += " [" + (m.mesh == sample.m_mesh ? "trail" : "ptcl") + " q" + DrawnQuads(m.vertices);
                    for (int i = 0; i < DrawnQuads(m.vertices) * 4; i += 4) line += " " + m.vertices[i];
                    line += "]";
                }
                o.WriteLine(line + " active " + particle.IsActive());
            }
        }
    }
}
