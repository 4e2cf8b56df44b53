/*
 * Tests the loading of LXFML files of version 5.4 and 5.5 into an object model.
 * BuildingInstructionFactory.Create reads the bricks, groups and the BuildingInstruction element
 * into steps, cameras, explosions and bags. ModelFactory.Create reads only the bricks. Each test
 * turns inline XML into a stream with Xml and checks what the factory built. The shared
 * Instruction55 document nests a sub-build inside a top-level step, so the tests can check both
 * nesting and build order.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using LEGO.DBILib;
using Xunit;

namespace Tests
{
    public class DBILibTests
    {
        /// <summary>
        /// Three bricks, each with one part and one bone. The bones are given in different ways: a
        /// position with a rotation, a 12-number transformation, and a position alone. The third
        /// part is a sticker with a decoration and no sheet id.
        /// </summary>
        const string Bricks55 = @"
  <Cameras><Camera refID='0' name='Cam' fieldOfView='80' distance='50' position='0,10,50' rotation='0,0,0,1'/></Cameras>
  <Bricks>
    <Brick refID='0' designID='3001;1' uuid='a'>
      <Part refID='0' designID='3001;1' materials='21:0'><Bone refID='0' position='1,2,3' rotation='0,0,0,1'/></Part>
    </Brick>
    <Brick refID='1' designID='3020;2'>
      <Part refID='1' designID='3020;2' materials='1:0,26:ShinySteel'><Bone refID='1' transformation='1,0,0,0,1,0,0,0,1,4,3.2,0'/></Part>
    </Brick>
    <Brick refID='2' designID='3003;1'>
      <Part refID='2' designID='3003;1' materials='5:0' partType='Sticker' decoration='6012_1:top'><Bone refID='2' position='0,6.4,0'/></Part>
    </Brick>
  </Bricks>";

        /// <summary>
        /// S1 holds the sub-build Wheels (W1, W2) and also adds brick 2 itself. Only S1 names a
        /// camera, and Bags group 1 holds bricks 0 and 1, which leaves brick 2 loose.
        /// </summary>
        const string Instruction55 = "<LXFML versionMajor='5' versionMinor='5' name='Car'>" + Bricks55 + @"
  <GroupSystems><BrickGroupSystem name='Bags'><Group name='1' brickRefs='0,1'/></BrickGroupSystem></GroupSystems>
  <BuildingInstruction name='Main' cameraType='Standard' cameraDistance='80'>
    <Steps>
      <Step refID='0' name='S1' cameraRef='0'>
        <SubBuild refID='0' name='Wheels'>
          <Step refID='1' name='W1'><In brickRef='0'/></Step>
          <Step refID='2' name='W2'><In brickRef='1'/>
            <Explode refID='0' explosionPosition='0,5,0'>
              <Parts partRefs='1'/>
              <Arrow boneRef='1' position='0,1,0' headTip='true' headOffset='0.5' tailTangent='0,1,0' reverseDirection='true' color='4'/>
            </Explode>
          </Step>
        </SubBuild>
        <In brickRef='2'/>
        <Behaviors><DontShootInEye/></Behaviors>
      </Step>
      <Step refID='3' name='S2' rotation='0,90,0'><Behaviors><MinibuildEop/></Behaviors></Step>
    </Steps>
  </BuildingInstruction>
</LXFML>";

        /// <summary>
        /// The factories read a stream, so the text is encoded as UTF-8 bytes in memory.
        /// </summary>
        static Stream Xml(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void InstructionFileGivesStepsInBuildOrderWithCamerasExplosionsAndBags()
        {
            BuildingInstruction bi = BuildingInstructionFactory.Create(Xml(Instruction55));

            // The steps of a sub-build come before the step that holds them, so W1 and W2 precede
            // S1 even though S1 is written first.
            Assert.Equal(new[] { "W1", "W2", "S1", "S2" }, bi.ChronologicalSteps.Select(s => s.Name));
            Assert.Equal(new[] { 0, 1, 2, 3 }, bi.ChronologicalSteps.Select(s => s.ChronologicalIndex));
            Step w1 = bi.ChronologicalSteps[0], w2 = bi.ChronologicalSteps[1], s1 = bi.ChronologicalSteps[2], s2 = bi.ChronologicalSteps[3];
            SubBuild wheels = bi.RootSubBuild.GetSubBuildWithName("Wheels");
            Assert.Same(wheels, w1.Parent);
            Assert.Equal(new[] { "W1", "W2" }, wheels.GetSubBuildSteps().Select(s => s.Name));
            // A sub-build name gives its index among the root's sub-builds, here 0, and an unknown
            // name gives -1 rather than throwing.
            Assert.Equal(0, bi.RootSubBuild.GetPathIndex("Wheels"));
            Assert.Equal(-1, bi.RootSubBuild.GetPathIndex("Nope"));
            Assert.Null(bi.RootSubBuild.GetSubBuildWithName("Nope"));

            // bricks, parts and bones, ids read as "id;revision"
            Brick plate = w2.InBricks[0].Brick;
            Assert.Equal(new Identifier { Id = 3020, Revision = "2" }, plate.Design);
            // The transformation's last three numbers, 4,3.2,0, become the bone's position.
            Assert.Equal(new Vector3(4, 3.2f, 0), plate.Parts[0].Bones[0].Transformation.Position.Value);
            // Each part points back to the brick that owns it.
            Assert.Same(plate, plate.Parts[0].Parent);

            // cameras: the custom one, the root's preset for the sub-build, then inherited in order
            Assert.Equal("Cam", s1.Camera.Name);
            // The camera's fieldOfView attribute of 80 is read as the horizontal field of view.
            Assert.Equal(80f, s1.Camera.HorizontalFieldOfView);
            // W1 names no camera, so it gets a preset called after the instruction's cameraType,
            // with the instruction's cameraDistance of 80.
            Assert.Equal("Standard", w1.Camera.Name);
            Assert.Equal(80f, w1.Camera.Distance);
            // W2 shares the very same camera object as W1; it is not a new one with equal values.
            Assert.Same(w1.Camera, w2.Camera);
            Assert.Same(s1.Camera, s2.Camera);

            // an explosion with its arrow, head and tail swapped by reverseDirection
            Explode explode = Assert.Single(w2.Explosions);
            // The explosionPosition attribute, 0,5,0, becomes the position of the exploded
            // transformation.
            Assert.Equal(new Vector3(0, 5, 0), explode.ExplodedTransformation.Position.Value);
            Arrow arrow = Assert.Single(Assert.Single(explode.ExplodedParts).Arrows);
            // The written headTip and headOffset of 0.5 land on the tail, which leaves the head
            // with no tip and with the written tailTangent.
            Assert.Equal(Arrow.TipStyle.Arrow, arrow.Tail.Tip);
            Assert.Equal(0.5f, arrow.Tail.Offset);
            Assert.Equal(Arrow.TipStyle.None, arrow.Head.Tip);
            Assert.Equal(new Vector3(0, 1, 0), arrow.Head.Tangent.Value);
            // Version 5.5 reads the arrow's color attribute, while 5.4 ignores it (see the 5.4
            // test).
            Assert.Equal(4, arrow.LocalDesign.ColorId);

            // bags from the Bags group system; the rest is loose
            Assert.Equal(1u, bi.GetBagForBrick(plate).Number);
            Assert.Equal(2, bi.GetBricksForBag(1).Count);
            // An unknown bag number gives an empty list, not null.
            Assert.Empty(bi.GetBricksForBag(7));
            Brick sticker = s1.InBricks[0].Brick;
            // Brick 2 is in no group, so it has no bag and is the only loose element.
            Assert.Null(bi.GetBagForBrick(sticker));
            Assert.Equal(new[] { sticker }, bi.LooseElements.Bricks);
        }

        [Fact]
        public void StepRulesComeFromBehaviorsBricksAndOrientation()
        {
            BuildingInstruction bi = BuildingInstructionFactory.Create(Xml(Instruction55));
            Step w1 = bi.ChronologicalSteps[0], s1 = bi.ChronologicalSteps[2], s2 = bi.ChronologicalSteps[3];

            // DontShootInEye comes only from a step's own Behaviors, so S2 does not take it from
            // S1.
            Assert.True(s1.DontShootInEye);
            Assert.False(s2.DontShootInEye);
            // S1 adds brick 2, whose part has partType Sticker, while W1 adds only the plain brick
            // 0.
            Assert.True(s1.StepHasSticker());
            Assert.False(w1.StepHasSticker());
            // MinibuildEop is set by its own behavior and does not turn on DontShowEopStep.
            Assert.True(s2.MinibuildEopStep());
            Assert.False(s2.DontShowEopStep());
            // a sticker without its sheet id takes it from the image id
            Assert.Equal(6012, s1.InBricks[0].Brick.Parts[0].Sticker.StickerSheet.Id);

            // A step with no rotation attribute gets the identity rotation.
            Assert.Equal(Quaternion.Identity, w1.ModelTransformation.Rotation.Value);
            // The rotation '0,90,0' is read as 90 degrees about Y. The absolute dot product is
            // used because q and -q give the same rotation.
            Quaternion turned = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2);
            Assert.True(Math.Abs(Quaternion.Dot(turned, s2.ModelTransformation.Rotation.Value)) > 0.9999f);
        }

        [Fact]
        public void Version54KeepsIdAndRevisionApartAndHasNoArrowColor()
        {
            // Version 5.4 gives designID and version as separate attributes, has no cameraType,
            // and names no camera.
            const string text = @"<LXFML versionMajor='5' versionMinor='4'>
  <Bricks><Brick refID='0' designID='3001' version='2'><Part refID='0' designID='3001' version='2'><Bone refID='0'/></Part></Brick></Bricks>
  <BuildingInstruction><Steps><Step><In brickRef='0'/>
    <Explode refID='0'><Parts partRefs='0'/><Arrow boneRef='0' color='4'/></Explode>
  </Step></Steps></BuildingInstruction></LXFML>";
            BuildingInstruction bi = BuildingInstructionFactory.Create(Xml(text));

            Step step = Assert.Single(bi.ChronologicalSteps);
            // The separate version attribute becomes the revision, which gives the same Identifier
            // that "3001;2" gives in 5.5.
            Assert.Equal(new Identifier { Id = 3001, Revision = "2" }, step.InBricks[0].Brick.Design);
            Assert.Null(step.Explosions[0].ExplodedParts[0].Arrows[0].LocalDesign.ColorId);
            // With no cameraType given, the preset is still named Standard.
            Assert.Equal("Standard", step.Camera.Name);
        }

        [Fact]
        public void ModelFileGivesBricksPartsMaterialsAndBones()
        {
            // The bricks are wrapped without a BuildingInstruction; ModelFactory does not need
            // one.
            Model model = ModelFactory.Create(Xml("<LXFML versionMajor='5' versionMinor='5' name='Car'>" + Bricks55 + "</LXFML>"));

            Assert.Equal("Car", model.Name);
            Assert.Equal(3, model.Bricks.Count);
            Part part = model.Bricks[1].Parts[0];
            // The materials '1:0,26:ShinySteel' are read as colorId:shader pairs, one surface
            // each.
            Assert.Equal(new[] { 1, 26 }, part.Surfaces.Select(s => s.ColorId));
            Assert.Equal(SurfaceDescription.Shader.ShinySteel, part.Surfaces[1].ShaderId);
            Bone bone = model.Bricks[0].Parts[0].Bones[0];
            Assert.Equal(new Vector3(1, 2, 3), bone.Transformation.Position.Value);
            // the engine's coordinates are mirrored along X
            Assert.Equal(new Vector3(-1, 2, 3), bone.Transformation.Position.UnityValue);
        }

        [Fact]
        public void OtherVersionsAndMissingInstructionAreRejected()
        {
            // Major version 6 is refused by the instruction factory, and minor version 3 is
            // refused by the model factory.
            Assert.Throws<VersionException>(() => BuildingInstructionFactory.Create(Xml("<LXFML versionMajor='6' versionMinor='0'/>")));
            Assert.Throws<VersionException>(() => ModelFactory.Create(Xml("<LXFML versionMajor='5' versionMinor='3'/>")));
            // A 5.5 file without a BuildingInstruction element is a FormatException whose message
            // names that element.
            var missing = Assert.Throws<FormatException>(() => BuildingInstructionFactory.Create(Xml("<LXFML versionMajor='5' versionMinor='5'><Bricks/></LXFML>")));
            Assert.Contains("BuildingInstruction", missing.Message);
        }
    }
}
