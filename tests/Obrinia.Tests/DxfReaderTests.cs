/*
 * Builds small DXF texts with the Dxf helper, encodes them to bytes and runs them through
 * DxfReader.Parse, then checks the Drawing that comes back. The tests cover which text encoding
 * the header selects, how polyline, vertex and spline groups become points, and how inserts,
 * texts, layers, styles and blocks are read. Each test builds its own input, so no state passes
 * between them.
 */
using System.Linq;
using System.Text;
using Obrinia.Core;
using Xunit;

namespace Obrinia.Tests
{
    public class DxfReaderTests
    {
        /// <summary>
        /// Encodes the Dxf text with the given encoding before parsing, so a test can hold the
        /// bytes as a file of that code page would. The kind passed is always Entity.
        /// </summary>
        static Drawing Read(Dxf d, Encoding enc) => DxfReader.Parse(enc.GetBytes(d.ToString()), FileKind.Entity);

        [Fact]
        public void Encoding_follows_acadver_and_dwgcodepage()
        {
            var heb = "שלום";
            // The header names AC1018 with code page 1255, so the reader must decode the attribute
            // bytes with that code page to get the Hebrew value back unchanged.
            var old = new Dxf("AC1018", "ANSI_1255").Insert("txt1", "stxt", 1, 2, "333", heb);
            Assert.Equal(heb, Read(old, Encoding.GetEncoding(1255)).Entities.OfType<Insert>().Single().Get("333"));
            var latin = new Dxf("AC1018", "ANSI_1252").Insert("txt1", "stxt", 1, 2, "333", "café");
            Assert.Equal("café", Read(latin, Encoding.GetEncoding(1252)).Entities.OfType<Insert>().Single().Get("333"));
            // From AC1021 on the file is UTF-8, whatever the code page says.
            var utf = new Dxf("AC1027", "ANSI_1255").Insert("txt1", "stxt", 1, 2, "333", heb);
            Assert.Equal(heb, Read(utf, new UTF8Encoding(false)).Entities.OfType<Insert>().Single().Get("333"));
            var d = Read(utf, Encoding.UTF8);
            // No luprec or insunits was given to this Dxf, so 6 is what the read yields for both
            // header values.
            Assert.Equal("AC1027", d.AcadVersion);
            Assert.Equal(6, d.LuPrec);
            Assert.Equal(6, d.InsUnits);
        }

        [Fact]
        public void Polylines_keep_vertices_bulges_and_3d()
        {
            // The first entity's numbers read as x, y, bulge triples, as the bulge and coordinate
            // asserts show. The second is a POLYLINE whose flag 70 = 9 sets the closed bit (1) and
            // the 3D bit (8). Group 66 says vertices follow, group 42 is a vertex bulge, and
            // SEQEND ends the run.
            var d = Read(new Dxf()
                .Poly("pcell", true, true, 0, 0, 1, 10, 0, 0, 10, 10, 0)
                .Entity("POLYLINE", "pcell", 66, 1, 70, 9, 30, 0)
                .Entity("VERTEX", "pcell", 10, 0, 20, 0, 30, 5, 42, 0.5)
                .Entity("VERTEX", "pcell", 10, 3, 20, 3, 30, 0, 70, 16)
                .Entity("VERTEX", "pcell", 10, 4, 20, 0, 30, 2)
                .Entity("SEQEND", "pcell"), Encoding.UTF8);
            var lw = (Polyline)d.Entities[0];
            Assert.True(lw.ClosedFlag);
            Assert.Equal(new[] { 1.0, 0, 0 }, lw.Vertices.Select(v => v.Bulge));
            Assert.Equal(new[] { 10.0, 10 }, new[] { lw.Vertices[1].X, lw.Vertices[2].Y });
            var pl = (Polyline)d.Entities[1];
            // The VERTEX and SEQEND records must fold into their POLYLINE, leaving two entities,
            // not six.
            Assert.Equal(2, d.Entities.Count);
            Assert.True(pl.ClosedFlag && pl.Is3D);
            // the spline frame point (flag 16) is left out
            Assert.Equal(new[] { 0.0, 4 }, pl.Vertices.Select(v => v.X));
            Assert.Equal(0.5, pl.Vertices[0].Bulge);
            // The value 5 comes from the first vertex. The dropped frame point (z 0) and the last
            // vertex (z 2) do not raise it.
            Assert.Equal(5, pl.MaxAbsZ);
            // a spline's start tangent (12, 22, 32) is a direction, not a point
            var sp = Read(new Dxf().Entity("SPLINE", "pcell", 12, 0.6, 22, 0.8, 32, 0.9, 10, 1, 20, 2, 30, 0, 11, 3, 21, 4, 31, 0), Encoding.UTF8).Entities.Single();
            // Only the control point (10/20/30) and the fit point (11/21/31) become points. The
            // tangent's z of 0.9 is also kept out of MaxAbsZ, which stays 0.
            Assert.Equal(new[] { (1.0, 2.0), (3.0, 4.0) }, sp.Points.Select(p => (p.X, p.Y)));
            Assert.Equal(0, sp.MaxAbsZ);
        }

        [Fact]
        public void Inserts_texts_and_tables()
        {
            // Layer flag 1 marks stxt frozen, flag 4 marks pcell locked, and the negative colour
            // -7 marks the layer off. Block flag 4 marks xref. The MTEXT spreads its text over
            // group 3 chunks before the final group 1, and the TEXT has 67 = 1, placing it in
            // paper space.
            var d = Read(new Dxf()
                .Layer("stxt", 1).Layer("pcell", 4).Layer("off", 0, -7).Style("HEBTXT", "hebtxt.shx")
                .Block("cellno", 0, "CELLNO", "CODE").Block("xref", 4)
                .Insert("cellno", "scellno", 5, 6, "CELLNO", " 12 ", "CODE", "10")
                .Entity("MTEXT", "stxt", 10, 1, 20, 2, 3, "first ", 3, "second ", 1, "\\U+05E9end")
                .Entity("TEXT", "stxt", 67, 1, 10, 1, 20, 2, 1, "paper"), Encoding.UTF8);
            var ins = d.Entities.OfType<Insert>().Single();
            // The value " 12 " comes back trimmed, and the lowercase tag "code" still finds CODE,
            // so tag lookup ignores case.
            Assert.Equal(("cellno", 5.0, 6.0, "12", "10"), (ins.Name, ins.X, ins.Y, ins.Get("CELLNO"), ins.Get("code")));
            Assert.Equal("HEBTXT", ins.Attribs[0].Style);
            // Single holds only because the paper-space TEXT is not among the entities.
            var t = d.Entities.OfType<TextEntity>().Single();
            // The group 3 chunks join in order ahead of group 1, and the \U+05E9 escape becomes
            // its character.
            Assert.Equal("first second שend", t.Value);
            Assert.True(d.Layers["stxt"].Frozen && d.Layers["pcell"].Locked && d.Layers["off"].Off);
            Assert.False(d.Layers["stxt"].Locked);
            Assert.Equal("hebtxt.shx", d.StyleFonts["HEBTXT"]);
            Assert.Equal(new[] { "CELLNO", "CODE" }, d.Blocks["cellno"].AttTags);
            Assert.True(d.Blocks["xref"].IsXref);
        }
    }
}
