/*
 * Draws ground fire as a strip mesh bent along the surface that the owning PlacedGadget reports,
 * plus a smoke particle system styled after a reference emitter. Attach builds the object and the
 * triangle indices. The first Attach also fills a table of where flame pixels start in each of
 * four animation frames. Render, given the fire's age and visibility, rebuilds vertices, UVs and
 * fade colors from that table and emits smoke puffs by hand.
 */
using System;
using UnityEngine;

namespace BoplArsenal
{
  internal sealed class MolotovFireVisual : MonoBehaviour
  {
    /// <summary>
    /// 64 segments give 65 sample columns, 130 vertices and 128 triangles.
    /// </summary>
    private const int Segments = 64;
    /// <summary>
    /// For each frame and column, the texture row where solid flame begins; filled only on the
    /// first Attach, guarded by baselinesReady.
    /// </summary>
    private static readonly float[,] baselines = new float[4, Segments + 1];
    private readonly Vector3[] vertices = new Vector3[(Segments + 1) * 2];
    private readonly Vector2[] uv = new Vector2[(Segments + 1) * 2];
    private readonly Color32[] colors = new Color32[(Segments + 1) * 2];
    private Mesh mesh;
    private MeshRenderer flames;
    private Material material;
    private ParticleSystem smoke;
    private PlacedGadget owner;
    private int lastSmokeTick = -1;
    private static bool baselinesReady;

    internal static MolotovFireVisual Attach(PlacedGadget owner)
    {
      GameObject root = new GameObject("Molotov curved ground fire");
      root.transform.SetParent(owner.transform, false);
      MolotovFireVisual visual = root.AddComponent<MolotovFireVisual>();
      visual.owner = owner;
      visual.mesh = new Mesh();
      visual.mesh.name = "Continuous surface fire";
      visual.mesh.MarkDynamic();
      root.AddComponent<MeshFilter>().sharedMesh = visual.mesh;
      visual.flames = root.AddComponent<MeshRenderer>();
      visual.material = new Material(ExpansionCatalog.SpriteMaterial);
      visual.material.mainTexture = ExpansionCatalog.GroundFireFrames[0].texture;
      visual.flames.sharedMaterial = visual.material;
      visual.flames.sortingLayerID = ExpansionCatalog.SortingLayer;
      // One above the smoke's order, so the flames draw over the smoke.
      visual.flames.sortingOrder = ExpansionCatalog.SortingOrder + 3;
      int[] triangles = new int[Segments * 6];
      for (int i = 0; i < Segments; i++)
      {
        // Column i has its base at vertex 2i and its top at 2i+1, and each quad joins it to column
        // i+1, e.g. i = 0 gives triangles 0,1,2 and 2,1,3.
        int vertex = i * 2, triangle = i * 6;
        triangles[triangle] = vertex;
        triangles[triangle + 1] = vertex + 1;
        triangles[triangle + 2] = vertex + 2;
        triangles[triangle + 3] = vertex + 2;
        triangles[triangle + 4] = vertex + 1;
        triangles[triangle + 5] = vertex + 3;
      }
      // Vertices are assigned before triangles so that Unity accepts indices up to 129.
      visual.mesh.vertices = visual.vertices;
      visual.mesh.triangles = triangles;
      // Pixels come from frame 0's texture only; each frame's rect then selects its part of those
      // pixels.
      Color32[] pixels = baselinesReady ? null : ExpansionCatalog.GroundFireFrames[0].texture.GetPixels32();
      for (int frameIndex = 0; !baselinesReady && frameIndex < 4; frameIndex++)
      {
        Sprite frame = ExpansionCatalog.GroundFireFrames[frameIndex];
        Rect rect = frame.rect;
        int width = frame.texture.width;
        for (int i = 0; i <= Segments; i++)
        {
          // Maps column i across the frame's width, e.g. i = 16 on a 64-wide rect picks texel
          // rect.x + 16.
          int x = (int)rect.x + Mathf.Clamp(Mathf.RoundToInt((rect.width - 1f) * i / Segments), 0, (int)rect.width - 1);
          int row = (int)rect.y;
          // Scans upward from the rect's bottom row for the first row where it and the two rows
          // above all exceed alpha 64. If no row qualifies, the row stays at rect.y.
          for (int y = row; y < rect.yMax - 2f; y++)
          {
            if (pixels[y * width + x].a > 64 && pixels[(y + 1) * width + x].a > 64 && pixels[(y + 2) * width + x].a > 64)
            {
              row = y;
              break;
            }
          }
          baselines[frameIndex, i] = row + 0.5f;
        }
      }
      baselinesReady = true;
      visual.CreateSmoke(ExpansionCatalog.MotorSource.transform.GetChild(1).GetComponent<ParticleSystem>());
      return visual;
    }

    private void CreateSmoke(ParticleSystem reference)
    {
      GameObject child = new GameObject("Motor smoke particles");
      child.transform.SetParent(transform, false);
      child.transform.localPosition = new Vector3(0f, 1.1f, 0f);
      smoke = child.AddComponent<ParticleSystem>();
      smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = smoke.main;
      main.playOnAwake = false;
      main.loop = true;
      main.maxParticles = 12;
      main.useUnscaledTime = true;
      main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.2f);
      main.startSpeed = 0f;
      main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
      var referenceMain = reference.main;
      main.startColor = referenceMain.startColor;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Shape;
      // Emission is off, so particles appear only through the Emit calls in Render.
      var emission = smoke.emission;
      emission.enabled = false;
      var size = smoke.sizeOverLifetime;
      size.enabled = true;
      size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
      var colorGradient = new Gradient();
      // Alpha rises from 0 to 0.2 at a fifth of the lifetime and falls back to 0 at the end.
      colorGradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.2f, 0.2f), new GradientAlphaKey(0f, 1f) });
      var color = smoke.colorOverLifetime;
      color.enabled = true;
      color.color = colorGradient;
      var referenceSheet = reference.textureSheetAnimation;
      var sheet = smoke.textureSheetAnimation;
      sheet.enabled = referenceSheet.enabled;
      if (sheet.enabled)
      {
        sheet.mode = referenceSheet.mode;
        if (sheet.mode == ParticleSystemAnimationMode.Grid)
        {
          sheet.animation = referenceSheet.animation;
          sheet.numTilesX = referenceSheet.numTilesX;
          sheet.numTilesY = referenceSheet.numTilesY;
        }
        sheet.frameOverTime = referenceSheet.frameOverTime;
        sheet.startFrame = referenceSheet.startFrame;
        sheet.cycleCount = referenceSheet.cycleCount;
        if (sheet.mode == ParticleSystemAnimationMode.Sprites)
        {
          for (int i = 0; i < referenceSheet.spriteCount; i++)
          {
            sheet.AddSprite(referenceSheet.GetSprite(i));
          }
        }
      }
      var renderer = smoke.GetComponent<ParticleSystemRenderer>();
      var referenceRenderer = reference.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial = referenceRenderer.sharedMaterial;
      renderer.renderMode = referenceRenderer.renderMode;
      renderer.sortingLayerID = ExpansionCatalog.SortingLayer;
      renderer.sortingOrder = ExpansionCatalog.SortingOrder + 2;
      smoke.useAutoRandomSeed = false;
      smoke.randomSeed = 7143u;
    }

    internal void Render(float age, bool visible)
    {
      // Ten frames per unit of age, looping over four, e.g. age 0.35 shows frame 3.
      int frame = (int)(age * 10f) % 4;
      float scale = (float)owner.EffectScale, rise = Mathf.Clamp01(age / 0.12f);
      flames.enabled = visible;
      Sprite sprite = ExpansionCatalog.GroundFireFrames[frame];
      Rect rect = sprite.rect;
      float width = sprite.texture.width, height = sprite.texture.height;
      // Full opacity until age 3.6, then a linear fade to zero at 4, e.g. age 3.8 gives 127.
      byte alpha = (byte)(255f * Mathf.Clamp01((4f - age) * 2.5f));
      for (int i = 0; visible && i <= Segments; i++)
      {
        // The surface is sampled at t = i / 64, and the base is set 0.12 scale units against the
        // normal.
        owner.FireSurface((BoplFixedMath.Fix)(long)i / (BoplFixedMath.Fix)(long)Segments, out Vec2 position, out Vec2 normal);
        Vector3 anchor = (Vector3)position - (Vector3)normal * (0.12f * scale);
        // Height is the flame's pixel rows above the baseline divided by the rect width, times
        // FireWidth, 0.65 and rise, which grows from 0 to 1 over the first 0.12 of age. For
        // example, 32 rows over a width of 64 gives 0.325 of FireWidth.
        float flameHeight = (rect.yMax - 0.5f - baselines[frame, i]) / rect.width * (float)owner.FireWidth * 0.65f * rise;
        vertices[i * 2] = transform.InverseTransformPoint(anchor);
        vertices[i * 2 + 1] = transform.InverseTransformPoint(anchor + (Vector3)normal * flameHeight);
        float u = (rect.x + 0.5f + (rect.width - 1f) * i / Segments) / width;
        // V runs from the baseline to the rect top, so transparent rows below the flame are left
        // out.
        uv[i * 2] = new Vector2(u, baselines[frame, i] / height);
        uv[i * 2 + 1] = new Vector2(u, (rect.yMax - 0.5f) / height);
        colors[i * 2] = colors[i * 2 + 1] = new Color32(255, 255, 255, alpha);
      }
      if (visible)
      {
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.colors32 = colors;
        mesh.RecalculateBounds();
      }
      if (!visible)
      {
        if (!smoke.isStopped)
        {
          smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        return;
      }
      if (GameTime.IsTimeStopped())
      {
        // While time is stopped the smoke pauses, which freezes live particles in place.
        if (smoke.isPlaying)
        {
          smoke.Pause();
        }
        return;
      }
      var main = smoke.main;
      // The system runs on unscaled time, so the player time scale is applied through simulation
      // speed.
      main.simulationSpeed = (float)GameTime.PlayerTimeScale;
      if (age >= 3.6f)
      {
        if (smoke.isPlaying)
        {
          // From age 3.6 no new puffs start, but existing ones finish their lifetime while the
          // flames fade.
          smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        return;
      }
      if (!smoke.isPlaying)
      {
        smoke.Play();
      }
      // Five ticks per unit of age, one puff per new tick. tick % 5 picks a fire point, and tick %
      // 3 cycles the size through 0.45, 0.55 and 0.65 times scale.
      int tick = (int)(age * 5f);
      if (tick == lastSmokeTick)
      {
        return;
      }
      lastSmokeTick = tick;
      owner.FirePoint(tick % 5, out Vec2 point, out Vec2 pointNormal);
      ParticleSystem.EmitParams emit = default;
      emit.position = (Vector3)(point + pointNormal * (BoplFixedMath.Fix)0.6m * owner.EffectScale);
      emit.velocity = (Vector3)pointNormal * (1.6f * scale);
      emit.startSize = (0.45f + tick % 3 * 0.1f) * scale;
      smoke.Emit(emit, 1);
    }

    private void OnDestroy()
    {
      // The mesh and material were created for this instance in Attach, so they are destroyed
      // here.
      if (mesh != null)
      {
        UnityEngine.Object.Destroy(mesh);
      }
      if (material != null)
      {
        UnityEngine.Object.Destroy(material);
      }
    }
  }
}
