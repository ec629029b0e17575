using ProtoBuf;
using System.Collections.Generic;

namespace Downed;

// SkipConstructor: protobuf-net leaves out default values such as false, which the initializers would turn back to true
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic, SkipConstructor = true)]
public class DownedConfig
{
    // duration before downed player dies, default 5 minutes
    public float DurationSeconds { get; set; } = 300f;

    // the health the floor is set to while downed. Floor exists so starvation
    // bleedout or any slow drain bottoms out here instead of reaching 0 ie death :)
    public float DownedFloorHealth { get; set; } = 0.1f;

    // strength of the downed crawl's walk-speed slow
    public float CrawlWalkSpeedMultiplier { get; set; } = -0.85f;

    // hide minimap and world map while downed
    public bool HideMap { get; set; } = true;

    // monsters vs downed players
    public bool MonstersIgnoreDowned { get; set; } = true;

    // commands a downed player is not allowed to run
    public List<string> CommandBlacklist { get; set; } = new() { ".cp" };

    // how long the give-up hotkey must be held to give up
    public float GiveUpHoldSeconds { get; set; } = 5f;

    // seconds of holding the execute hotkey to execute a downed target
    public float ExecuteHoldSeconds { get; set; } = 5f;

    // max distance from the executioner to the target
    public float ExecuteRange { get; set; } = 3f;

    // how long to hold before dragging starts
    public float DragHoldSeconds { get; set; } = 3f;

    // movement multiplier applied to the player doing the dragging.
    // negative values slow down, positives values give speed as the game does it.
    public float DragWalkSpeedMultiplier { get; set; } = -0.65f;

    // max distance from the dragger to the person being dragged
    public float DragRange { get; set; } = 3f;

    // max distance the dragged player may drift from the dragger
    public float DragMaxDistance { get; set; } = 6f;

    // blood particles and decals left behind by a moving downed player
    public bool BloodTrailParticles { get; set; } = true;
    /// <summary>
    /// Decals are switched on and off separately from the particles above.
    /// </summary>
    public bool BloodTrailDecals { get; set; } = true;

    // minimum horizontal distance between blood decal stampings. smaller = thicker trail.
    public float BloodTrailDistance { get; set; } = 0.4f;

    // max horizontal offset from the anchor point, in blocks. keeps the trail on
    // a narrow band behind the player instead of scattering it across the floor.
    public float BloodTrailSpread { get; set; } = 0.5f;

    // lifetime of blood trail particles, in seconds
    public float BloodTrailParticleSeconds { get; set; } = 7.6f;

    // blood explosion played when a player is executed

	public bool ExecuteBloodExplosion { get; set; } = true;
	/// <summary>
	/// With SkipConstructor these initializers do not run on a synced copy, so clients hold exactly
	/// the values the server sent.
	/// </summary>
	public float ExecuteBloodRange { get; set; } = 5f;
	public int ExecuteBloodRayCount { get; set; } = 1200;
	public int ExecuteBloodParticleCount { get; set; } = 500;

    // in-game days before a blood decal is cleaned up
    public float BloodDecalCleanupIngameDays { get; set; } = 45f;

    // chance for a stamped blood decal to be long-lasting
    public float LongLastingBloodDecalChance { get; set; } = 0.1f;

    // how often the background cleanup sweeps expired blood decals.
    public float BloodDecalCleanupIntervalMinutes { get; set; } = 30f;
}
