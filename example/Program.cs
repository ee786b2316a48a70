// Plays the mod loader's and the game's part through the stand-ins: loads the plug-in, builds a
// small world and a REX body, and runs a sprint up a wall.
using System;
using System.Reflection;
using BepInEx;
using RexClimb;
using RoR2;
using UnityEngine;

public static class Program {
    public static int Main() {
        LoadPlugins();
        CharacterBody rex = Setup();
        // Sprinting with the stick and the camera toward the wall.
        rex.isSprinting = true;
        rex.inputBank.moveVector = new Vector3(0f, 0f, 1f);
        rex.inputBank.aimDirection = new Vector3(0f, 0f, 1f);
        int climbingFrames = 0;
        int framesLeft = 10;
        for (int frame = 0; frame < 500 && framesLeft > 0; frame++) {
            Engine.Frame();
            if (rex.GetComponent<RexClimbBehavior>().IsClimbing) {
                if (++climbingFrames == 10) {
                    Engine.Press(KeyCode.F10);
                }
            } else if (climbingFrames > 0) {
                framesLeft--;
            }
        }
        return 0;
    }

    // As the mod loader does: each [BepInPlugin] type of the plug-in's assembly on one manager object.
    public static GameObject LoadPlugins() {
        var manager = new GameObject("BepInEx_Manager");
        foreach (Type type in typeof(RexClimbPlugin).Assembly.GetTypes()) {
            if (type.GetCustomAttribute<BepInPlugin>() != null) {
                manager.AddComponent(type);
            }
        }
        return manager;
    }

    // A floor, a wall whose foot runs along z = 2 (4 m high with a top 20 m deep, its face wallAngle from up),
    // and REX standing at its foot, facing it, as the game spawns it.
    public static CharacterBody Setup(float wallAngle = 90f) {
        Box(new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f), Quaternion.identity);
        Quaternion tilt = Quaternion.AngleAxis(90f - wallAngle, new Vector3(1f, 0f, 0f));
        Box(new Vector3(0f, 0f, 2f) + tilt * new Vector3(0f, 2f, 10f), new Vector3(10f, 4f, 20f), tilt);

        var model = new GameObject("mdlTreebot");
        Animator animator = model.AddComponent<Animator>();
        animator.parameters = new[] {
            Parameter("isGrounded", AnimatorControllerParameterType.Bool),
            Parameter("isMoving", AnimatorControllerParameterType.Bool),
            Parameter("isSprinting", AnimatorControllerParameterType.Bool),
            Parameter("forwardSpeed", AnimatorControllerParameterType.Float),
            Parameter("rightSpeed", AnimatorControllerParameterType.Float),
        };
        animator.clips = new[] { new AnimatorClipInfo { clip = new AnimationClip { name = "SprintForward" }, weight = 1f } };
        foreach (string name in new[] { "Debris", "Dust", "Roots" }) {
            new GameObject(name).AddComponent<ParticleSystem>().transform.parent = model.transform;
        }
        var sound = new GameObject("SprintLoopSound");
        sound.transform.parent = model.transform;
        sound.SetActive(false);

        var rex = new GameObject("TreebotBody(Clone)");
        rex.transform.position = new Vector3(0f, 1f, 0.5f);
        rex.AddComponent<CharacterMotor>();
        rex.AddComponent<InputBankTest>();
        rex.AddComponent<ModelLocator>().modelTransform = model.transform;
        CharacterBody body = rex.AddComponent<CharacterBody>();
        body.hasEffectiveAuthority = true;
        body.moveSpeed = 7f;
        return body;
    }

    public static void Box(Vector3 center, Vector3 size, Quaternion rotation) {
        var box = new GameObject("Box");
        box.transform.SetPositionAndRotation(center, rotation);
        box.AddComponent<BoxCollider>().size = size;
    }

    private static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type) {
        return new AnimatorControllerParameter { name = name, type = type };
    }
}
