/*
 * Turns an lxfml document of version 5.4 or 5.5 into either a Model or a BuildingInstruction. Both
 * entry points first call RequireVersion, which stores the version that ReadIdentifier and
 * ReadArrowDesign consult. They then replace the shared LoadMap, which registers cameras, bricks,
 * parts, bones, explodes, steps and sub-builds under their refIDs so later sections can refer to
 * them by number. Cameras, bricks with their parts and bones, and group systems are read before
 * the instruction steps, because steps, explosions, arrows and orientation references look up
 * objects that are already registered. Steps and sub-builds recurse into each other to form the
 * instruction tree.
 */
using System;
using System.Collections.Generic;
using LEGO.DBILib.Internal;
using System.Xml;

namespace LEGO.DBILib.Internal.Loader
{
    internal class Lxfml5Loader : ILoader
    {
        /// <summary>
        /// Registry of loaded objects keyed by refID. It is recreated at the start of each Create
        /// call, so one loader instance does not mix objects from two documents.
        /// </summary>
        internal LoadMap loaded;
        /// <summary>
        /// Set by RequireVersion. The minor version changes how identifiers and arrow colors are
        /// read.
        /// </summary>
        internal LxfmlVersion version;

        void RequireVersion(XmlNode lxfmlNode)
        {
            version = new LxfmlVersion(lxfmlNode);

            // The major version must be 5 and the minor 4 or 5. LoaderFactory checks only the
            // major version, so a 5.3 document is rejected here.
            if (version.Major != 5 || (version.Minor != 4 && version.Minor != 5))
                throw new VersionException(version.Major, version.Minor);
        }

        /// <summary>
        /// A model needs only bricks, so cameras, group systems and the BuildingInstruction node
        /// are not read.
        /// </summary>
        public Model CreateModel(XmlNode lxfmlNode)
        {
            RequireVersion(lxfmlNode);

            loaded = new LoadMap();
            ReadBricks(lxfmlNode);

            var model = new Model()
            {
                Name = GenericParser.ReadString(lxfmlNode, "name"),
                Bricks = loaded.GetBricks()
            };

            return model;
        }

        public BuildingInstruction CreateBuildingInstruction(XmlNode lxfmlNode)
        {
            RequireVersion(lxfmlNode);

            loaded = new LoadMap();
            // Group systems look up bricks by refID, and the steps read later look up cameras,
            // bricks, parts and bones, so these three calls must come first and in this order.
            ReadCameras(lxfmlNode);
            ReadBricks(lxfmlNode);
            ReadGroupSystems(lxfmlNode);
            // The BuildingInstruction child is required. Its Steps child is optional, and without
            // it the root gets an empty step list.
            XmlNode biNode = lxfmlNode.SelectRequiredNode("BuildingInstruction");
            var instruction = new BuildingInstruction()
            {
                Name = GenericParser.ReadString(lxfmlNode, "name"),
                Behaviors = ReadBehaviors(biNode)
            };

            // The root sub-build takes its name, arrow design, camera, fitting box and orientation
            // from the BuildingInstruction node itself, using the same attribute names that nested
            // SubBuild nodes use.
            instruction.RootSubBuild.Name = GenericParser.ReadString(biNode, "name");
            instruction.RootSubBuild.ArrowDesign = ReadArrowDesign(biNode, "explosionArrowColor", "explosionArrowStyle");
            instruction.RootSubBuild.BICamera = ReadBICamera(biNode);
            instruction.RootSubBuild.VisibleElementsCameraFitting = GenericParser.ReadBox(biNode, "visibleFitting");
            instruction.RootSubBuild.OrientationReference = ReadBIOrientationReference(biNode, false);
            instruction.RootSubBuild.Orientation = GenericParser.ReadBIOrientation(biNode, false);
            instruction.RootSubBuild.Steps = ReadSteps(biNode.SelectSingleNode("Steps"), instruction.RootSubBuild);

            // Filled by ReadGroupSystems above.
            instruction.BrickGroupsSystems = loaded.brickGroupSystems;

            return instruction;
        }

        /// <summary>
        /// Style is read in both versions, but color only when the minor version is above 4, so in
        /// 5.4 ColorId keeps its default. A missing attribute gives null for either value.
        /// </summary>
        internal Arrow.VisualDesign ReadArrowDesign(XmlNode node, string colorAttributeName, string styleAttributeName)
        {
            Arrow.VisualDesign design = new Arrow.VisualDesign();
            design.Style = GenericParser.ReadOptionalInt(node, styleAttributeName);
            if (version.Minor > 4)
                design.ColorId = GenericParser.ReadOptionalInt(node, colorAttributeName);
            return design;
        }

        /// <summary>
        /// Null means the id attribute is absent. A present attribute is parsed by ReadIdentifier
        /// in the version-specific format.
        /// </summary>
        internal Identifier? ReadOptionalIdentifier(XmlNode node, string idAttributeName, string revisionAttributeName = null)
        {
            if (node == null || node.Attributes[idAttributeName] == null)
                return null;
            return ReadIdentifier(node, idAttributeName, revisionAttributeName);
        }

        /// <summary>
        /// In 5.5 the id and revision share one attribute as "id;revision", so "3001;2" gives Id
        /// 3001 and Revision "2", and revisionAttributeName is ignored. A value without exactly one
        /// semicolon throws FormatException. In 5.4 they are two separate attributes. In both
        /// versions a missing id leaves Id at 0, and the sticker code below relies on that.
        /// </summary>
        internal Identifier ReadIdentifier(XmlNode node, string idAttributeName, string revisionAttributeName = null)
        {
            Identifier id = new Identifier();
            if (version.Minor > 4)
            {
                string composite_id = GenericParser.ReadString(node, idAttributeName);
                if (composite_id != null)
                {
                    string[] split = composite_id.Split(';');
                    if (split.Length != 2)
                        throw new FormatException(String.Format("Invalid identifier {0}", composite_id));
                    id.Id = Convert.ToInt32(split[0]);
                    id.Revision = split[1];
                }
            }
            else
            {
                id.Id = GenericParser.ReadInt(node, idAttributeName);
                id.Revision = GenericParser.ReadString(node, revisionAttributeName);
            }
            return id;
        }

        /// <summary>
        /// Each Camera is registered under its refID before its fields are filled, so ReadBICamera
        /// can later resolve cameraRef values. A missing Cameras section adds none.
        /// </summary>
        void ReadCameras(XmlNode parentNode)
        {
            if (parentNode == null)
                return;
            XmlNode camerasNode = parentNode.SelectSingleNode("Cameras");
            if (camerasNode == null)
                return;
            foreach (XmlNode cameraNode in camerasNode.SelectNodes("Camera"))
            {
                CameraInfo cam = loaded.AddCamera(GenericParser.ReadReference(cameraNode, "refID"));
                cam.Name = GenericParser.ReadString(cameraNode, "name");
                cam.Distance = GenericParser.ReadFloat(cameraNode, "distance");
                // Uses the unprefixed attributes: transformation, or else position and rotation.
                cam.Transformation = GenericParser.ReadTransformation(cameraNode);
                cam.Orthographic = GenericParser.ReadBoolean(cameraNode, "orthographic");
                cam.OrthographicSize = GenericParser.ReadFloat(cameraNode, "orthographicSize");
                cam.HorizontalFieldOfView = GenericParser.ReadFloat(cameraNode, "fieldOfView");
            }
        }

        /// <summary>
        /// Parts and their bones are read inside each brick, so they are registered before any
        /// explosion or arrow refers to them.
        /// </summary>
        void ReadBricks(XmlNode parentNode)
        {
            if (parentNode == null)
                return;
            XmlNode bricksNode = parentNode.SelectSingleNode("Bricks");
            if (bricksNode == null)
                return;
            foreach (XmlNode brickNode in bricksNode.SelectNodes("Brick"))
            {
                Brick brick = loaded.AddBrick(GenericParser.ReadReference(brickNode, "refID"));
                brick.Design = ReadIdentifier(brickNode, "designID", "version");
                brick.PersistentId = GenericParser.ReadString(brickNode, "uuid");
                brick.DecorationBrief = ReadIdentifier(brickNode, "decorationBriefId", "decorationBriefVersion");
                brick.ItemNos = GenericParser.ReadString(brickNode, "itemNos");
                brick.Behaviors = ReadBehaviors(brickNode);
                brick.Parts = ReadParts(brickNode, brick);
            }
        }

        /// <summary>
        /// Each Part is registered and linked to its brick before its attributes are read.
        /// </summary>
        List<Part> ReadParts(XmlNode parentNode, Brick parent)
        {
            if (parentNode == null)
                return new List<Part>();

            var results = new List<Part>();

            foreach (XmlNode partNode in parentNode.SelectNodes("Part"))
            {
                Part part = loaded.AddPart(GenericParser.ReadReference(partNode, "refID"));
                results.Add(part);
                part.Parent = parent;
                part.Surfaces = GenericParser.ReadSurfaceDescriptions(partNode, "materials");
                part.PartType = GenericParser.ReadPartType(partNode, "partType");
                // The variant is optional. When it is present, the design is read without a
                // revision attribute.
                part.Variant = ReadOptionalIdentifier(partNode, "variantID", "version");
                if (part.Variant.HasValue)
                {
                    // A part with a variant does not have a revision specified. In this case, we use the default revision.
                    part.Design = ReadIdentifier(partNode, "designID", String.Empty);
                }
                else
                    part.Design = ReadIdentifier(partNode, "designID", "version");

                // A part that is not a sticker may have any number of decorations, including none.
                if (part.PartType != Part.Type.Sticker)
                {
                    part.Decorations = GenericParser.ReadDecorationDescriptions(partNode, "decoration");
                }
                else
                {
                    List<DecorationDescription> decorations = GenericParser.ReadDecorationDescriptions(partNode, "decoration");
                    // A sticker needs exactly one decoration, and zero or several throw a
                    // FormatException that names the design.
                    if (decorations.Count != 1)
                        throw new FormatException("Sticker parts must contain exactly one decoration: " + part.Design + " has invalid decorations: " + decorations.Count);
                    var sticker = new StickerDescription();
                    sticker.StickerSheet = ReadIdentifier(partNode, "stickerSheetId", "stickerSheetVersion");
                    sticker.Decoration = decorations[0];
                    // A sheet Id of 0 means the sticker sheet id attribute was missing or zero.
                    if (sticker.StickerSheet.Id == default(int))
                    {
                        // At this point we have no other option but to hack the sticker sheet Id from the image id
                        // Per our spec this is not a valid solution but we have observed some lxfml files where this happens
                        // These files will not be recognized by LDView.
                        string[] splitId = sticker.Decoration.ImageId.Split('_');
                        // An image id such as "4567_3" splits into two parts and gives sheet Id
                        // 4567 with no revision. Any other number of underscores throws.
                        if (splitId.Length != 2)
                            throw new FormatException("Sticker image id is not in the expected format <stickersheetid>_<stickernumber> " +
                                                      sticker.Decoration.ImageId);
                        sticker.StickerSheet = new Identifier { Id = Convert.ToInt32(splitId[0]) };
					}

                    part.Sticker = sticker;
                }

                // Bones are registered in document order and appended to part.Bones, so a bone's
                // position in that list is the index that Bone elements under PartDeformation use
                // below.
                XmlNodeList boneNodeList = partNode.SelectNodes("Bone");
                foreach (XmlNode boneNode in boneNodeList)
                {
                    Bone bone = loaded.AddBone(GenericParser.ReadReference(boneNode, "refID"));
                    part.Bones.Add(bone);
                    bone.Transformation = GenericParser.ReadTransformation(boneNode);
                    bone.Behaviors = ReadBehaviors(boneNode);
                }
            }
            return results;
        }

        /// <summary>
        /// Each child of the Behaviors node becomes a Behavior that keeps the child's name and its
        /// attribute collection without reading any attribute. A null node or a missing Behaviors
        /// section gives an empty list.
        /// </summary>
        List<Behavior> ReadBehaviors(XmlNode parentNode)
        {
            if (parentNode == null)
                return new List<Behavior>();

            XmlNode behaviorsNode = parentNode.SelectSingleNode("Behaviors");
            if (behaviorsNode == null)
                return new List<Behavior>();

            var results = new List<Behavior>();

            foreach (XmlNode b in behaviorsNode.ChildNodes)
            {
                Behavior behavior = new Behavior();
                behavior.Name = b.Name;
                behavior.Attributes = b.Attributes;
                results.Add(behavior);
            }
            return results;
        }

        /// <summary>
        /// Each BrickGroupSystem is read and appended to loaded.brickGroupSystems, and nothing is
        /// returned.
        /// </summary>
        void ReadGroupSystems(XmlNode parentNode)
        {
            if (parentNode == null)
                return;

            XmlNode systemsNode = parentNode.SelectSingleNode("GroupSystems");
            if (systemsNode == null)
                return;

            foreach (XmlNode systemNode in systemsNode.SelectNodes("BrickGroupSystem"))
            {
                ReadBrickGroupSystem(systemNode);
            }
        }

        void ReadBrickGroupSystem(XmlNode brickGroupSystemNode)
        {
            if (brickGroupSystemNode == null)
                return;

            BrickGroupSystem system = new BrickGroupSystem();
            system.Name = GenericParser.ReadString(brickGroupSystemNode, "name");
            foreach (XmlNode brickGroupNode in brickGroupSystemNode.SelectNodes("Group"))
            {
                BrickGroup result = new BrickGroup()
                {
                    Name = GenericParser.ReadString(brickGroupNode, "name"),
                    Behaviors = ReadBehaviors(brickGroupNode)
                };
                // A brickRefs value such as "3,7" puts the bricks registered as refID 3 and refID
                // 7 into the group, in that order.
                List<int> ids = GenericParser.ReadIntList(brickGroupNode, "brickRefs");
                foreach (int id in ids)
                {
                    result.Bricks.Add(loaded.GetBrick(id));
                }
                system.Groups.Add(result);
            }
            loaded.brickGroupSystems.Add(system);
        }

        List<InBrick> ReadInBricks(XmlNode parentNode)
        {
            if (parentNode == null)
                return new List<InBrick>();
            var results = new List<InBrick>();
            foreach (XmlNode inBrickNode in parentNode.SelectNodes("In"))
            {
                // A missing brickRef reads as -1 and is passed to GetBrick unchanged.
                int brickId = GenericParser.ReadReference(inBrickNode, "brickRef");
                var inbrick = new InBrick()
                {
                    Brick = loaded.GetBrick(brickId),
                    Name = GenericParser.ReadString(inBrickNode, "name"),
                    Behaviors = ReadBehaviors(inBrickNode)
                };
                results.Add(inbrick);
            }
            return results;
        }

        /// <summary>
        /// Each Explode is registered before its fields are read. Its parentRef, which is -1 when
        /// absent, is resolved against the explodes already added to loaded at that point.
        /// </summary>
        List<Explode> ReadExplosions(XmlNode parentNode)
        {
            if (parentNode == null)
                return new List<Explode>();

            var results = new List<Explode>();

            foreach (XmlNode explosionNode in parentNode.SelectNodes("Explode"))
            {
                Explode explosion = loaded.AddExplode(GenericParser.ReadReference(explosionNode, "refID"));
                results.Add(explosion);
                // The rig pose uses the unprefixed attributes, and the exploded pose uses the
                // explosion-prefixed ones.
                explosion.RigTransformation = GenericParser.ReadTransformation(explosionNode);
                explosion.ExplodedTransformation = GenericParser.ReadTransformation(explosionNode, "explosion");
                explosion.Name = GenericParser.ReadString(explosionNode, "name");
                explosion.Parent = loaded.GetExplode(GenericParser.ReadReference(explosionNode, "parentRef"));

                XmlNode partsNode = explosionNode.SelectSingleNode("Parts");
                if (partsNode != null)
                {
                    // Makes one ExplodedPart for each refID in partRefs. The PartVariant,
                    // PartDeformation and Arrow entries below find their ExplodedPart in this
                    // list, so they work only for parts listed here.
                    List<int> ids = GenericParser.ReadIntList(partsNode, "partRefs");
                    foreach (int id in ids)
                    {
                        ExplodedPart explodedPart = new ExplodedPart()
                        {
                            Parent = explosion,
                            Part = loaded.GetPart(id)
                        };
                        explosion.ExplodedParts.Add(explodedPart);
                    }
                }

                foreach (XmlNode partVariantNode in explosionNode.SelectNodes("PartVariant"))
                {
                    Part variant = loaded.GetPart(GenericParser.ReadInt(partVariantNode, "partRef"));
                    // Enumerable.First throws InvalidOperationException if the part is not among
                    // this explode's parts.
                    ExplodedPart ep = System.Linq.Enumerable.First(explosion.ExplodedParts, p => p.Part == variant);
                    ep.Variant = ReadOptionalIdentifier(partVariantNode, "variantID", String.Empty);
                }

                foreach (XmlNode deformation in explosionNode.SelectNodes("PartDeformation"))
                {
                    // Only Flex deformations are read. Other types are skipped, including a
                    // missing type, which reads as Rigid.
                    Part.Type deformationPartType = GenericParser.ReadPartType(deformation, "type");

                    if (deformationPartType == Part.Type.Flex)
                    {
                        SkeletalDeformation def = new SkeletalDeformation()
                        {
                            Part = loaded.GetPart(GenericParser.ReadReference(deformation, "partRef")),

                        };
                        var transformations = new Dictionary<Bone, Transformation>();
                        foreach (XmlNode deformedBone in deformation.SelectNodes("Bone"))
                        {
                            // The index picks from the part's Bones list in reading order. A
                            // repeated index makes Dictionary.Add throw, and an index outside the
                            // list also throws.
                            transformations.Add(def.Part.Bones[GenericParser.ReadInt(deformedBone, "index")], GenericParser.ReadTransformation(deformedBone));
                        }
                        def.DeformedBones = transformations;
                        ExplodedPart ep = System.Linq.Enumerable.First(explosion.ExplodedParts, p => p.Part == def.Part);
                        ep.PartDeformation = def;
                    }
                }

                // Read any arrows
                foreach (XmlNode arrowNode in explosionNode.SelectNodes("Arrow"))
                {
					// The arrow goes to whichever exploded part owns the referenced bone, and
					// First throws if none of this explode's parts has it.
					Bone bone = loaded.GetBone(GenericParser.ReadReference(arrowNode, "boneRef"));
                    ExplodedPart ep = System.Linq.Enumerable.First(explosion.ExplodedParts, p => p.Part.Bones.Contains(bone));
                    Arrow arrow = new Arrow();
                    ep.Arrows.Add(arrow);

                    arrow.Bone = bone;
                    arrow.Position = new Position3D(GenericParser.ReadVector3(arrowNode, "position"));
                    arrow.LocalDesign = ReadArrowDesign(arrowNode, "color", "style");

                    var head = new Arrow.Point();
                    head.Offset = GenericParser.ReadFloat(arrowNode, "headOffset");
                    head.Tangent = new Position3D(GenericParser.ReadVector3(arrowNode, "headTangent"));
                    // Under ReadBoolean's rules, a true headTip gives an arrow tip at this end,
                    // and any other value gives none.
                    head.Tip = GenericParser.ReadBoolean(arrowNode, "headTip") ? Arrow.TipStyle.Arrow : Arrow.TipStyle.None;

                    var tail = new Arrow.Point();
                    tail.Offset = GenericParser.ReadFloat(arrowNode, "tailOffset");
                    tail.Tangent = new Position3D(GenericParser.ReadVector3(arrowNode, "tailTangent"));
                    tail.Tip = GenericParser.ReadBoolean(arrowNode, "tailTip") ? Arrow.TipStyle.Arrow : Arrow.TipStyle.None;

                    // Xml can only represent the negative of the correct arrow direction . This was solved by adding an extra
                    // attribute, reverseDirection, which when true reverses the head and tail.
                    if (GenericParser.ReadBoolean(arrowNode, "reverseDirection"))
                    {
                        arrow.Head = tail;
                        arrow.Tail = head;
                    }
                    else
                    {
                        arrow.Head = head;
                        arrow.Tail = tail;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Steps are registered by refID and read in document order. Each step's in-bricks,
        /// explosions and nested sub-builds are read before its camera and orientation data, and
        /// the sub-builds recurse back into this method.
        /// </summary>
        List<Step> ReadSteps(XmlNode parentNode, SubBuild parent)
        {

            if (parentNode == null)
                return new List<Step>();

            var steps = new List<Step>();

            foreach (XmlNode stepNode in parentNode.SelectNodes("Step"))
            {
                Step step = loaded.AddStep(GenericParser.ReadReference(stepNode, "refID"));
                steps.Add(step);
                step.Name = GenericParser.ReadString(stepNode, "name");
                step.Parent = parent;

                step.InBricks = ReadInBricks(stepNode);
                step.Explosions = ReadExplosions(stepNode);
                step.SubBuilds = ReadSubBuilds(stepNode, step);

                step.Behaviors = ReadBehaviors(stepNode);
                step.BICamera = ReadBICamera(stepNode);
                step.InBricksCameraFitting = GenericParser.ReadBox(stepNode, "inBricksFitting");
                step.VisibleElementsCameraFitting = GenericParser.ReadBox(stepNode, "visibleFitting");
                step.SubBuildElementsCameraFitting = GenericParser.ReadBox(stepNode, "subBuildFitting");
                step.LocalOrientationReference = ReadBIOrientationReference(stepNode, true);
                // Passing true lets a step with no pivot, rotation or position get a null
                // LocalOrientation.
                step.LocalOrientation = GenericParser.ReadBIOrientation(stepNode, true);
                // This is the zero-based position among the steps in this list, so the third Step
                // here gets 2. Count already includes this step because it was added above.
                step.LocalIndex = steps.Count - 1;
                step.ArrowDesign = ReadArrowDesign(stepNode, "explosionArrowColor", "explosionArrowStyle");
            }
            return steps;
        }

        /// <summary>
        /// Each SubBuild is registered, linked to its parent step, and given its own steps through
        /// ReadSteps, so the depth of the instruction tree follows the XML nesting.
        /// </summary>
        List<SubBuild> ReadSubBuilds(XmlNode parentNode, Step parent)
        {
            if (parentNode == null)
                return new List<SubBuild>();
            var results = new List<SubBuild>();
            foreach (XmlNode subBuildNode in parentNode.SelectNodes("SubBuild"))
            {
                SubBuild subBuild = loaded.AddSubBuild(GenericParser.ReadReference(subBuildNode, "refID"));
                results.Add(subBuild);
                subBuild.Parent = parent;

                subBuild.Name = GenericParser.ReadString(subBuildNode, "name");
                subBuild.ArrowDesign = ReadArrowDesign(subBuildNode, "explosionArrowColor", "explosionArrowStyle");
                subBuild.BICamera = ReadBICamera(subBuildNode);
                subBuild.VisibleElementsCameraFitting = GenericParser.ReadBox(subBuildNode, "visibleFitting");
                subBuild.OrientationReference = ReadBIOrientationReference(subBuildNode, false);
                subBuild.Orientation = GenericParser.ReadBIOrientation(subBuildNode, false);
                subBuild.Behaviors = ReadBehaviors(subBuildNode);
                subBuild.Steps = ReadSteps(subBuildNode, subBuild);

            }
            return results;
        }

        /// <summary>
        /// Every field has a default when its attribute is absent: cameraRef -1, type Inherited, a
        /// zero focus point and a distance of 0.
        /// </summary>
        BICamera ReadBICamera(XmlNode node)
        {
            return new BICamera()
            {
                CustomCamera = loaded.GetCamera(GenericParser.ReadReference(node, "cameraRef")),
                CameraType = GenericParser.ReadBICameraType(node, "cameraType"),
                FocusPoint = GenericParser.ReadVector3(node, "cameraFocusPoint"),
                CameraDistance = GenericParser.ReadFloat(node, "cameraDistance")
            };
        }

        /// <summary>
        /// A missing or empty originRef leaves the reference as the constructor made it. The exact
        /// lowercase "none" clears the bone and turns inheritance off. Any other value must be a
        /// bone refID, because Int32.Parse throws for a value that is not a number.
        /// </summary>
        BIOrientationReference ReadBIOrientationReference(XmlNode node, bool isStep)
        {
            var reference = new BIOrientationReference(isStep);
            string refBone = GenericParser.ReadString(node, "originRef");
            if (String.IsNullOrEmpty(refBone))
                return reference;
            if (String.Compare(refBone, "none", false) == 0)
            {
                reference.ReferenceBone = null;
                reference.Inherit = false;
                return reference;
            }

            reference.ReferenceBone = loaded.GetBone(Int32.Parse(refBone));
            reference.Inherit = false;
            return reference;
        }
    }
}
