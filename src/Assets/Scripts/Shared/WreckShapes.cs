/*
 * Holds fixed collision geometry for wreck vehicles. Each shape pairs a model id and an asset name
 * with outer extents, a list of boxes given as six numbers each and, for a few models, separate
 * part shapes tagged with a structure kind. The static constructor builds everything once: the
 * thirteen placed wrecks go into a private table, and a standalone rusty-truck shape and its wheel
 * positions are built beside it. Callers look up a shape by model with Get, which scans that
 * table, or walk the table's models in order with Models. Get hands out the shared instance rather
 * than a copy. WreckSet is a plain holder that groups model ids under an id and a name.
 */
using System.Collections.Generic;

namespace GaldaLix.Shared
{
    // All cover-wreck collider shapes, in ONE place.
    public static class WreckShapes
    {
        /// <summary>
        /// Holds thirteen placed wreck shapes, one per model, in the same order Models yields them.
        /// Get returns the first entry whose Model matches, so a second entry with the same model
        /// would never be found; as listed, each model appears once. The field is readonly, so the
        /// array reference is fixed once the static constructor finishes. The shapes inside stay
        /// writable, though, through whatever Get hands out.
        /// </summary>
        private static readonly WreckShape[] All;

        // The rusty truck. It is not one of the placed wrecks, so it carries no model and is not in All.
        public static readonly WreckShape Truck;

        // The rusty truck's wheel positions, flattened [x,y,z] per wheel, with y at the wheel radius.
        public static readonly float[] TruckWheels;
        /// <summary>
        /// Because this is a const, its value is baked in wherever it is used, and reading it does
        /// not run the static constructor. Every wheel in TruckWheels takes it as its y value, so
        /// changing it moves all four wheel centres up or down together. With 0.414, each centre
        /// sits 0.414 above y = 0, so a wheel of this radius just reaches y = 0, where most boxes
        /// start.
        /// </summary>
        public const float TruckWheelRadius = 0.414f;

        /// <summary>
        /// Runs once, before the first use of All, Truck, TruckWheels, Get or Models. It fills the
        /// three readonly fields in order: the table, then the truck, then the wheel array. No step
        /// reads another field except TruckWheels, which uses the constant, so the order carries no
        /// other dependency. If anything in here threw, the type would stay unusable, and every
        /// later access would raise TypeInitializationException.
        /// </summary>
        static WreckShapes()
        {
            // Each WreckBox takes six numbers that form three rising pairs. These pairs stay
            // within the shape's X extent, 0 to Height, and the Z extent; for example, the jeep's
            // first box spans -0.662..0.74, 0..0.983 and 0.574..1.721. Boxes are mostly laid out
            // in slabs along Z, starting from the positive end. A slab usually has a low box
            // starting at 0 and a second box over the same Z range above it, such as the jeep's
            // second box at 0.895..1.082, which overlaps its first slightly. Neighbouring slabs
            // share a boundary value (0.574 here), so editing one end can open a gap or overlap.
            All = new[]
            {
                new WreckShape
                {
                    // In each entry, Model is the lookup key for Get and Asset is a name string.
                    // The five extent values bound the whole wreck; here MinZ -1.738 sits just
                    // beyond the last box's -1.72. Models without parts get an empty array rather
                    // than null, so code walking Parts needs no null check for any entry here.
                    // Only Sedan1, Sedan2 and Crashed have parts, and Crashed lists four instead
                    // of six, with no WreckDoorL or WreckDoorRL. Each part takes a kind and nine
                    // numbers; the last six form rising pairs like a box. For example, Sedan1's
                    // left door spans -0.862..-0.456, 0.234..1.405 and -0.229..0.839.
                    Model = WreckModel.Jeep,
                    Asset = "wreck_jeep",
                    MinX = -0.763f, MaxX = 0.765f, Height = 1.97f, MinZ = -1.738f, MaxZ = 1.738f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.662f, 0.74f, 0f, 0.983f, 0.574f, 1.721f),
                        new WreckBox(-0.613f, 0.577f, 0.895f, 1.082f, 0.574f, 1.721f),
                        new WreckBox(-0.661f, 0.718f, 0f, 0.633f, -0.573f, 0.574f),
                        new WreckBox(-0.699f, 0.685f, 0.584f, 1.597f, 0.001f, 0.574f),
                        new WreckBox(-0.714f, 0.753f, 0.67f, 1.185f, -0.573f, 0.001f),
                        new WreckBox(-0.691f, 0.716f, 0f, 1.226f, -1.147f, -0.573f),
                        new WreckBox(-0.021f, 0.701f, 1.231f, 1.352f, -1.147f, -0.573f),
                        new WreckBox(-0.733f, 0.741f, 0f, 1.417f, -1.72f, -1.147f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Armoured,
                    Asset = "wreck_armoured",
                    MinX = -1.05f, MaxX = 1.042f, Height = 2.746f, MinZ = -2.377f, MaxZ = 2.38f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.048f, 1.04f, 0f, 0.753f, 1.778f, 2.36f),
                        new WreckBox(-0.938f, 0.969f, 0.756f, 1.365f, 1.778f, 2.36f),
                        new WreckBox(-1.009f, 1.013f, 0f, 1.003f, 0.615f, 1.778f),
                        new WreckBox(-0.861f, 0.922f, 0.936f, 1.46f, 1.197f, 1.778f),
                        new WreckBox(-0.896f, 0.931f, 1.006f, 1.808f, 0.615f, 1.197f),
                        new WreckBox(-0.901f, 0.917f, 0f, 1.219f, 0.033f, 0.615f),
                        new WreckBox(-0.797f, 0.891f, 1.226f, 2.685f, 0.033f, 0.615f),
                        new WreckBox(-0.917f, 0.907f, 0f, 2.192f, -0.549f, 0.033f),
                        new WreckBox(-0.734f, 0.766f, 2.202f, 2.69f, -0.549f, 0.033f),
                        new WreckBox(-1f, 0.931f, 0f, 1.952f, -1.131f, -0.549f),
                        new WreckBox(-0.799f, 0.8f, 1.964f, 2.689f, -1.131f, -0.549f),
                        new WreckBox(-0.982f, 0.922f, 0f, 0.856f, -1.713f, -1.131f),
                        new WreckBox(-0.982f, 0.944f, 0.861f, 2.36f, -1.713f, -1.131f),
                        new WreckBox(-1.001f, 0.933f, 0f, 1.691f, -2.295f, -1.713f),
                        new WreckBox(-0.845f, 0.798f, 1.705f, 2.311f, -2.295f, -1.713f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Ambulance,
                    Asset = "wreck_ambulance",
                    MinX = -1.08f, MaxX = 1.08f, Height = 2.384f, MinZ = -2.653f, MaxZ = 2.653f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.074f, 1.076f, 0f, 0.819f, 1.469f, 2.647f),
                        new WreckBox(-1.015f, 1.007f, 0.701f, 1.288f, 1.469f, 2.647f),
                        new WreckBox(-1.036f, 1.007f, 0f, 1.45f, 0.88f, 1.469f),
                        new WreckBox(-0.926f, 0.919f, 1.521f, 2.091f, 0.88f, 1.469f),
                        new WreckBox(-0.926f, 0.92f, 0.84f, 2.333f, -0.297f, 0.88f),
                        new WreckBox(-0.915f, 0.91f, 0f, 0.757f, -0.297f, 0.291f),
                        new WreckBox(-1.013f, 1.009f, 0.331f, 0.909f, -0.886f, -0.297f),
                        new WreckBox(-1.062f, 1.058f, 0f, 1.093f, -1.475f, -0.886f),
                        new WreckBox(-0.978f, 0.975f, 0f, 0.638f, -2.064f, -1.475f),
                        new WreckBox(-1.013f, 1.009f, 0.656f, 1.031f, -2.064f, -1.475f),
                        new WreckBox(-0.868f, 0.866f, 0f, 0.789f, -2.653f, -2.064f),
                        new WreckBox(-0.909f, 0.907f, 0.86f, 2.348f, -2.653f, -2.064f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Kung,
                    Asset = "wreck_kung",
                    MinX = -1.241f, MaxX = 1.241f, Height = 1.806f, MinZ = -2.128f, MaxZ = 2.126f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.23f, 0.942f, 0f, 1.574f, 1.511f, 2.111f),
                        new WreckBox(-0.98f, 0.63f, 1.579f, 1.737f, 1.511f, 2.111f),
                        new WreckBox(-1.212f, 1.135f, 0f, 0.776f, -0.286f, 1.511f),
                        new WreckBox(-1.199f, 1.057f, 0.79f, 1.741f, -0.286f, 1.511f),
                        new WreckBox(-1.06f, 1.227f, 0f, 1.614f, -2.084f, -0.286f),
                        new WreckBox(-0.796f, 0.937f, 1.577f, 1.785f, -2.084f, -0.286f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Sedan1,
                    Asset = "wreck_sedan1",
                    MinX = -0.942f, MaxX = 0.942f, Height = 1.443f, MinZ = -2.313f, MaxZ = 2.313f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.754f, 0.809f, 0f, 0.709f, 1.726f, 2.3f),
                        new WreckBox(-0.708f, 0.753f, 0.714f, 0.981f, 1.152f, 2.3f),
                        new WreckBox(-0.917f, 0.865f, 0f, 0.783f, 1.152f, 1.726f),
                        new WreckBox(-0.859f, 0.938f, 0f, 1.016f, 0.578f, 1.152f),
                        new WreckBox(-0.855f, 0.659f, 1.019f, 1.12f, 0.578f, 1.152f),
                        new WreckBox(-0.821f, 0.874f, 0f, 0.859f, 0.005f, 0.578f),
                        new WreckBox(-0.587f, 0.703f, 0.871f, 1.365f, 0.005f, 0.578f),
                        new WreckBox(-0.92f, 0.886f, 0f, 1.033f, -1.716f, 0.005f),
                        new WreckBox(-0.714f, 0.721f, 1.022f, 1.42f, -1.143f, 0.005f),
                        new WreckBox(-0.781f, 0.605f, 1.037f, 1.263f, -1.716f, -1.143f),
                        new WreckBox(-0.836f, 0.748f, 0f, 1.156f, -2.29f, -1.716f),
                        new WreckBox(-0.638f, 0.601f, 1.157f, 1.272f, -2.29f, -1.716f),
                    },
                    Parts = new[]
                    {
                        new WreckPartShape(StructureKind.WreckDoorL, -0.766f, 0.574f, 0.802f, -0.862f, -0.456f, 0.234f, 1.405f, -0.229f, 0.839f),
                        new WreckPartShape(StructureKind.WreckDoorR, 0.789f, 0.47f, 0.762f, 0.59f, 0.942f, 0.135f, 1.298f, -0.298f, 0.793f),
                        new WreckPartShape(StructureKind.WreckDoorRL, -0.807f, 0.666f, -0.185f, -0.84f, -0.343f, 0.293f, 1.382f, -1.069f, -0.138f),
                        new WreckPartShape(StructureKind.WreckDoorRR, 0.79f, 0.559f, -0.227f, 0.435f, 0.823f, 0.171f, 1.309f, -1.127f, -0.178f),
                        new WreckPartShape(StructureKind.WreckHood, 0.042f, 0.839f, 1.127f, -0.641f, 0.753f, 0.779f, 0.988f, 1.079f, 2.313f),
                        new WreckPartShape(StructureKind.WreckTrunk, -0.018f, 1.045f, -1.704f, -0.659f, 0.623f, 0.846f, 1.274f, -2.312f, -1.691f),
                    },
                },
                new WreckShape
                {
                    Model = WreckModel.Sedan2,
                    Asset = "wreck_sedan2",
                    MinX = -0.966f, MaxX = 0.966f, Height = 1.105f, MinZ = -2.364f, MaxZ = 2.364f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.817f, 0.865f, 0f, 0.602f, 1.145f, 2.306f),
                        new WreckBox(-0.69f, 0.741f, 0.517f, 0.711f, 1.725f, 2.306f),
                        new WreckBox(-0.687f, 0.733f, 0.664f, 0.731f, 1.145f, 1.725f),
                        new WreckBox(-0.819f, 0.861f, 0f, 0.435f, 0.565f, 1.145f),
                        new WreckBox(-0.88f, 0.861f, 0.437f, 0.801f, 0.565f, 1.145f),
                        new WreckBox(-0.96f, 0.96f, 0f, 0.783f, -0.596f, 0.565f),
                        new WreckBox(-0.732f, 0.684f, 0.692f, 1.098f, -1.176f, 0.565f),
                        new WreckBox(-0.825f, 0.856f, 0f, 0.69f, -1.176f, -0.596f),
                        new WreckBox(-0.838f, 0.865f, 0f, 0.426f, -1.756f, -1.176f),
                        new WreckBox(-0.83f, 0.859f, 0.431f, 0.78f, -1.756f, -1.176f),
                        new WreckBox(-0.799f, 0.823f, 0f, 0.641f, -2.336f, -1.756f),
                        new WreckBox(-0.671f, 0.695f, 0.651f, 0.796f, -2.336f, -1.756f),
                    },
                    Parts = new[]
                    {
                        new WreckPartShape(StructureKind.WreckDoorL, -0.75f, 0.441f, 0.896f, -0.966f, -0.617f, 0.114f, 1.054f, -0.26f, 0.907f),
                        new WreckPartShape(StructureKind.WreckDoorR, 0.795f, 0.441f, 0.89f, 0.562f, 0.966f, 0.114f, 1.054f, -0.251f, 0.895f),
                        new WreckPartShape(StructureKind.WreckDoorRL, -0.754f, 0.441f, -0.138f, -0.818f, -0.525f, 0.114f, 1.054f, -1.028f, -0.12f),
                        new WreckPartShape(StructureKind.WreckDoorRR, 0.791f, 0.441f, -0.144f, 0.526f, 0.854f, 0.114f, 1.054f, -1.034f, -0.127f),
                        new WreckPartShape(StructureKind.WreckHood, -0.788f, 0.624f, 0.896f, -0.707f, 0.751f, 0.615f, 0.738f, 0.879f, 2.119f),
                        new WreckPartShape(StructureKind.WreckTrunk, -0.797f, 0.661f, -1.456f, -0.718f, 0.746f, 0.553f, 0.798f, -2.319f, -1.446f),
                    },
                },
                new WreckShape
                {
                    Model = WreckModel.Crashed,
                    Asset = "wreck_crashed",
                    MinX = -1.124f, MaxX = 1.124f, Height = 1.876f, MinZ = -2.323f, MaxZ = 2.323f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.915f, 0.864f, 0f, 0.744f, 1.718f, 2.292f),
                        new WreckBox(-0.757f, 0.872f, 0.749f, 1.023f, 1.718f, 2.292f),
                        new WreckBox(-1.105f, 1.099f, 0f, 0.608f, 1.144f, 1.718f),
                        new WreckBox(-0.913f, 0.918f, 0.612f, 1.121f, 1.144f, 1.718f),
                        new WreckBox(-0.97f, 0.962f, 0f, 1.126f, 0.57f, 1.144f),
                        new WreckBox(-1.011f, 0.846f, 1.127f, 1.374f, 0.57f, 1.144f),
                        new WreckBox(-0.829f, 0.866f, 0f, 1.026f, -0.004f, 0.57f),
                        new WreckBox(-0.889f, 0.873f, 1.079f, 1.693f, -0.004f, 0.57f),
                        new WreckBox(-0.972f, 0.9f, 0f, 1.292f, -0.578f, -0.004f),
                        new WreckBox(-0.861f, 0.815f, 1.303f, 1.792f, -0.578f, -0.004f),
                        new WreckBox(-1.03f, 0.967f, 0f, 0.837f, -1.152f, -0.578f),
                        new WreckBox(-0.863f, 0.971f, 0.838f, 1.831f, -1.152f, -0.578f),
                        new WreckBox(-1.038f, 0.97f, 0f, 1.344f, -2.3f, -1.152f),
                        new WreckBox(-0.877f, 0.572f, 1.33f, 1.821f, -1.726f, -1.152f),
                        new WreckBox(-0.947f, 0.738f, 1.345f, 1.849f, -2.3f, -1.726f),
                    },
                    Parts = new[]
                    {
                        new WreckPartShape(StructureKind.WreckDoorR, 0.875f, 1.099f, 0.907f, 0.638f, 0.915f, 0.405f, 1.797f, -0.37f, 0.944f),
                        new WreckPartShape(StructureKind.WreckDoorRR, 0.886f, 1.231f, -0.281f, 0.609f, 0.862f, 0.511f, 1.849f, -1.203f, -0.221f),
                        new WreckPartShape(StructureKind.WreckHood, -0.05f, 0.99f, 1.187f, -0.867f, 0.872f, 0.764f, 1.135f, 1.135f, 2.323f),
                        new WreckPartShape(StructureKind.WreckTrunk, -0.119f, 1.788f, -1.836f, -0.995f, 0.791f, 0.683f, 1.876f, -1.998f, -1.57f),
                    },
                },
                new WreckShape
                {
                    Model = WreckModel.Zil,
                    Asset = "wreck_zil",
                    MinX = -1.275f, MaxX = 1.275f, Height = 2.41f, MinZ = -3.357f, MaxZ = 3.357f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.104f, 1.104f, 0f, 1.483f, 2.117f, 3.329f),
                        new WreckBox(-0.607f, 0.607f, 1.555f, 1.703f, 2.723f, 3.329f),
                        new WreckBox(-0.928f, 0.928f, 1.457f, 1.78f, 2.117f, 2.723f),
                        new WreckBox(-1.101f, 1.101f, 0f, 0.852f, 1.51f, 2.117f),
                        new WreckBox(-1.267f, 1.267f, 0.872f, 2.398f, 1.51f, 2.117f),
                        new WreckBox(-0.851f, 0.851f, 0f, 0.856f, 0.904f, 1.51f),
                        new WreckBox(-0.878f, 0.878f, 0.862f, 2.367f, 0.904f, 1.51f),
                        new WreckBox(-1.096f, 0.986f, 0f, 0.849f, 0.298f, 0.904f),
                        new WreckBox(-1.201f, 1.201f, 0.854f, 2.329f, 0.298f, 0.904f),
                        new WreckBox(-1.199f, 1.2f, 0.665f, 1.83f, -0.309f, 0.298f),
                        new WreckBox(-1.151f, 1.151f, 0f, 0.852f, -0.915f, -0.309f),
                        new WreckBox(-1.199f, 1.2f, 0.895f, 1.97f, -0.915f, -0.309f),
                        new WreckBox(-1.209f, 1.21f, 0f, 1.011f, -1.521f, -0.915f),
                        new WreckBox(-1.199f, 1.2f, 1.016f, 1.858f, -1.521f, -0.915f),
                        new WreckBox(-1.209f, 1.21f, 0f, 1.295f, -2.128f, -1.521f),
                        new WreckBox(-1.199f, 1.2f, 1.433f, 1.97f, -2.128f, -1.521f),
                        new WreckBox(-1.151f, 1.151f, 0f, 0.643f, -2.734f, -2.128f),
                        new WreckBox(-1.199f, 1.2f, 0.665f, 1.83f, -2.734f, -2.128f),
                        new WreckBox(-0.582f, 0.583f, 0f, 0.714f, -3.341f, -2.734f),
                        new WreckBox(-1.202f, 1.201f, 0.719f, 1.978f, -3.341f, -2.734f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Bus,
                    Asset = "wreck_bus",
                    MinX = -1.322f, MaxX = 1.322f, Height = 2.777f, MinZ = -4.2f, MaxZ = 4.2f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.266f, 1.268f, 0f, 2.434f, 3.592f, 4.191f),
                        new WreckBox(-0.879f, 0.881f, 2.507f, 2.758f, 3.592f, 4.191f),
                        new WreckBox(-1.237f, 1.239f, 0.817f, 2.234f, 2.993f, 3.592f),
                        new WreckBox(-1.314f, 1.315f, 0f, 1.409f, 2.394f, 2.993f),
                        new WreckBox(-1.28f, 1.282f, 1.446f, 2.63f, 2.394f, 2.993f),
                        new WreckBox(-1.32f, 1.321f, 0f, 0.812f, 1.794f, 2.394f),
                        new WreckBox(-1.282f, 1.283f, 0.83f, 2.284f, 0.596f, 2.394f),
                        new WreckBox(-1.305f, 1.306f, 0f, 0.572f, 1.195f, 1.794f),
                        new WreckBox(-1.237f, 1.237f, 0f, 0.155f, -0.003f, 0.596f),
                        new WreckBox(-1.283f, 1.283f, 0.969f, 2.665f, -0.003f, 0.596f),
                        new WreckBox(-1.282f, 1.282f, 0.831f, 2.284f, -0.603f, -0.003f),
                        new WreckBox(-1.238f, 1.237f, 0f, 0.183f, -1.202f, -0.603f),
                        new WreckBox(-1.283f, 1.282f, 0.926f, 2.63f, -2.999f, -0.603f),
                        new WreckBox(-1.321f, 1.32f, 0f, 0.886f, -2.4f, -1.202f),
                        new WreckBox(-1.277f, 1.276f, 0f, 0.559f, -2.999f, -2.4f),
                        new WreckBox(-1.271f, 1.271f, 0f, 1.43f, -3.599f, -2.999f),
                        new WreckBox(-1.283f, 1.281f, 1.466f, 2.666f, -3.599f, -2.999f),
                        new WreckBox(-1.273f, 1.271f, 0f, 2.465f, -4.198f, -3.599f),
                        new WreckBox(-0.996f, 0.993f, 2.518f, 2.766f, -4.198f, -3.599f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Van,
                    Asset = "wreck_van",
                    MinX = -0.945f, MaxX = 0.948f, Height = 2.112f, MinZ = -2.214f, MaxZ = 2.226f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.799f, 0.929f, 0f, 1.412f, 1.564f, 2.19f),
                        new WreckBox(-0.73f, 0.733f, 1.415f, 1.726f, 1.564f, 2.19f),
                        new WreckBox(-0.81f, 0.88f, 0f, 1.006f, 0.313f, 1.564f),
                        new WreckBox(-0.929f, 0.866f, 1.073f, 1.681f, 0.939f, 1.564f),
                        new WreckBox(-0.933f, 0.895f, 1.011f, 1.838f, 0.313f, 0.939f),
                        new WreckBox(-0.832f, 0.883f, 0f, 0.862f, -1.563f, 0.313f),
                        new WreckBox(-0.943f, 0.858f, 0.692f, 1.899f, -0.312f, 0.313f),
                        new WreckBox(-0.821f, 0.85f, 0.756f, 2.041f, -0.938f, -0.312f),
                        new WreckBox(-0.825f, 0.817f, 0.888f, 1.948f, -1.563f, -0.938f),
                        new WreckBox(-0.871f, 0.868f, 0f, 1.563f, -2.188f, -1.563f),
                        new WreckBox(-0.749f, 0.734f, 1.576f, 1.925f, -2.188f, -1.563f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Fiat,
                    Asset = "wreck_fiat",
                    MinX = -0.731f, MaxX = 0.73f, Height = 1.424f, MinZ = -1.649f, MaxZ = 1.669f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.599f, 0.714f, 0f, 0.974f, 0.993f, 1.648f),
                        new WreckBox(-0.618f, 0.568f, 0.876f, 1.375f, 0.339f, 1.648f),
                        new WreckBox(-0.721f, 0.691f, 0f, 0.875f, 0.339f, 0.993f),
                        new WreckBox(-0.721f, 0.707f, 0f, 0.477f, -0.316f, 0.339f),
                        new WreckBox(-0.632f, 0.552f, 0.507f, 1.38f, -0.316f, 0.339f),
                        new WreckBox(-0.725f, 0.686f, 0f, 0.618f, -0.97f, -0.316f),
                        new WreckBox(-0.61f, 0.593f, 0.629f, 1.143f, -0.97f, -0.316f),
                        new WreckBox(-0.662f, 0.698f, 0f, 0.742f, -1.625f, -0.97f),
                        new WreckBox(-0.505f, 0.53f, 0.748f, 0.914f, -1.625f, -0.97f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Burnt,
                    Asset = "wreck_burnt",
                    MinX = -0.918f, MaxX = 0.917f, Height = 1.247f, MinZ = -2.356f, MaxZ = 2.355f,
                    Boxes = new[]
                    {
                        new WreckBox(-0.911f, 0.853f, 0.317f, 0.919f, 1.168f, 2.337f),
                        new WreckBox(0.333f, 0.496f, 0f, 0.328f, 1.168f, 1.752f),
                        new WreckBox(-0.914f, 0.851f, 0f, 0.943f, 0.584f, 1.168f),
                        new WreckBox(-0.785f, 0.746f, 0.949f, 1.039f, 0.584f, 1.168f),
                        new WreckBox(-0.902f, 0.902f, 0f, 0.511f, -0.585f, 0.584f),
                        new WreckBox(-0.911f, 0.906f, 0.516f, 0.942f, -0.585f, 0.584f),
                        new WreckBox(-0.881f, 0.914f, 0f, 0.884f, -2.339f, -0.585f),
                        new WreckBox(-0.76f, -0.49f, 0.893f, 1.226f, -1.17f, -0.585f),
                        new WreckBox(-0.72f, 0.765f, 0.886f, 1.075f, -1.754f, -1.17f),
                        new WreckBox(-0.734f, 0.657f, 0.803f, 0.882f, -2.339f, -1.754f),
                    },
                    Parts = new WreckPartShape[0],
                },
                new WreckShape
                {
                    Model = WreckModel.Police,
                    Asset = "wreck_police",
                    MinX = -1.012f, MaxX = 1.012f, Height = 1.308f, MinZ = -2.47f, MaxZ = 2.47f,
                    Boxes = new[]
                    {
                        new WreckBox(-1.01f, 0.835f, 0f, 0.799f, 1.832f, 2.442f),
                        new WreckBox(-0.823f, 0.692f, 0.804f, 0.87f, 1.832f, 2.442f),
                        new WreckBox(-0.985f, 0.865f, 0f, 0.641f, 1.221f, 1.832f),
                        new WreckBox(-0.936f, 0.828f, 0.671f, 1.054f, 1.221f, 1.832f),
                        new WreckBox(-0.948f, 0.996f, 0f, 0.934f, -0.61f, 1.221f),
                        new WreckBox(-0.801f, 0.853f, 0.925f, 1.272f, 0.611f, 1.221f),
                        new WreckBox(-0.936f, 0.783f, 0.913f, 1.296f, -0.61f, 0.611f),
                        new WreckBox(-0.852f, 0.99f, 0f, 0.511f, -1.22f, -0.61f),
                        new WreckBox(-0.848f, 0.965f, 0.514f, 0.911f, -1.22f, -0.61f),
                        new WreckBox(-0.831f, 0.993f, 0f, 0.73f, -1.831f, -1.22f),
                        new WreckBox(-0.676f, 0.863f, 0.768f, 0.843f, -1.831f, -1.22f),
                        new WreckBox(-0.788f, 0.973f, 0f, 0.364f, -2.441f, -1.831f),
                        new WreckBox(-0.791f, 0.981f, 0.366f, 0.797f, -2.441f, -1.831f),
                    },
                    Parts = new WreckPartShape[0],
                },
            };

            // Built like a table entry but kept out of All, so neither Get nor Models can reach
            // it. Its Model is never set and holds whatever the enum's default is, so reach the
            // truck through this field rather than by its Model. Its Parts is an empty array, as
            // with most wrecks. Its eighth box, spanning y 0.746..2.05, tops out exactly at its
            // Height of 2.05.
            Truck = new WreckShape
            {
                Asset = "rusty_truck",
                MinX = -1.258f, MaxX = 1.258f, Height = 2.05f, MinZ = -2.658f, MaxZ = 2.658f,
                Boxes = new[]
                {
                    new WreckBox(-1.144f, 1.118f, 0f, 0.774f, 1.457f, 2.631f),
                    new WreckBox(-1.102f, 1.073f, 0.774f, 1.411f, 1.457f, 2.631f),
                    new WreckBox(-1.175f, 1.174f, 0f, 1.603f, 0.87f, 1.457f),
                    new WreckBox(-0.569f, 0.547f, 1.74f, 1.901f, 0.87f, 1.457f),
                    new WreckBox(-0.871f, 0.845f, 0f, 0.729f, 0.282f, 0.87f),
                    new WreckBox(-1.252f, 1.255f, 0.744f, 2.034f, 0.282f, 0.87f),
                    new WreckBox(-1.056f, 1.168f, 0f, 0.743f, -0.305f, 0.282f),
                    new WreckBox(-1.084f, 1.181f, 0.746f, 2.05f, -0.305f, 0.282f),
                    new WreckBox(-1.06f, 1.025f, 0f, 0.878f, -0.892f, -0.305f),
                    new WreckBox(-1.085f, 1.052f, 0.894f, 1.405f, -0.892f, -0.305f),
                    new WreckBox(-1.125f, 1.089f, 0f, 0.567f, -1.479f, -0.892f),
                    new WreckBox(-1.125f, 1.089f, 0.568f, 1.033f, -1.479f, -0.892f),
                    new WreckBox(-1.127f, 1.088f, 0f, 1.223f, -2.066f, -1.479f),
                    new WreckBox(-1.093f, 1.049f, 0f, 0.739f, -2.653f, -2.066f),
                    new WreckBox(-1.092f, 1.048f, 0.764f, 1.401f, -2.653f, -2.066f),
                },
                Parts = new WreckPartShape[0],
            };

            // Twelve floats describe four wheels: wheel i sits at indices 3i, 3i+1 and 3i+2. For
            // example, wheel 2 starts at index 6 and is (-0.963, 0.414, -1.292). The first two
            // wheels sit near z 1.79 and the last two near z -1.29 to -1.30, and each pair lists
            // the negative-x wheel first. Readers must step through the array by three. The field
            // is readonly but its elements are not, so any write changes the wheels for every
            // user.
            TruckWheels = new[]
            {
                -0.953f, TruckWheelRadius, 1.792f,
                0.936f, TruckWheelRadius, 1.794f,
                -0.963f, TruckWheelRadius, -1.292f,
                0.926f, TruckWheelRadius, -1.298f,
            };
        }

        /// <summary>
        /// Scans the thirteen entries in order and returns the first whose Model equals m. It
        /// returns the shared instance itself, so changing its extents, boxes or parts changes them
        /// for every later caller. At worst this takes thirteen comparisons.
        /// </summary>
        public static WreckShape Get(WreckModel m)
        {
            // Order only matters if two entries shared a model, in which case the earlier one
            // would win.
            foreach (var c in All)
                if (c.Model == m) return c;
            // Reached only when no entry matches. Null is the only sign of an unknown model; no
            // exception is thrown, so callers must check the result before using it.
            return null;
        }

        /// <summary>
        /// This is an iterator method: nothing runs until enumeration starts. Each enumeration
        /// walks All afresh and gives the thirteen models in table order, from Jeep first to Police
        /// last.
        /// </summary>
        public static IEnumerable<WreckModel> Models()
        {
            // Yields only each entry's Model, so the truck, which is outside All, never appears.
            // Every model yielded here resolves through Get to a non-null shape.
            foreach (var c in All) yield return c.Model;
        }
    }

    // A named group of wrecks.
    public sealed class WreckSet
    {
        /// <summary>
        /// A free string; nothing in this code checks its format or uniqueness, and WreckShapes
        /// never reads it.
        /// </summary>
        public string Id;
        /// <summary>
        /// A second free string; nothing here requires it to be non-null or to differ from Id.
        /// </summary>
        public string Name;
        /// <summary>
        /// The set's wrecks, given as model ids. It stays null until assigned, and values may
        /// repeat. Each value can be turned into a shape through WreckShapes.Get, which returns
        /// null for any model not in the table.
        /// </summary>
        public WreckModel[] Models;
    }
}
