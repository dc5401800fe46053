/*
 * A coroutine that builds a forge hall under FR, places the clan actors and the party, and then
 * plays a scripted scene. In the scene a skull is thrown into a furnace, a blade is hammered on
 * the anvil, the sword is quenched and raised, and it finally vanishes in a burst of light. Each
 * beat yields to a helper: FilmRun calls its delegate with a progress value k, and FilmSay and
 * FilmWait hold the scene. Objects made during set-up, such as the emitter modules, lights, the
 * mouth material and the bellows, are kept in locals so later delegates can animate them. The
 * shared fields filmShake, filmWhite, filmPos and filmLook are written along the way, and the
 * sequence runs between FilmBegin and FilmEnd.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
    public partial class Game : MonoBehaviour {
	// The Forge of Swords. The smith of the Clanhall holds the Skull of Roba over the
	// furnace, the fire makes a moment, and the skull comes back as the Sword of
	// Freedom; then the sword rises and takes flame and is carried away as a star.
	private IEnumerator FilmForge() {
		FilmBegin("forge", true, 0, false);
		RenderSettings.ambientLight = new Color(0.16f, 0.13f, 0.12f);
		RenderSettings.fogColor = new Color(0.05f, 0.035f, 0.03f);
		RenderSettings.fogDensity = 0.018f;
		// The camera background uses the fog colour, so distant parts of the hall fade into the
		// backdrop with no visible edge.
		cam.backgroundColor = RenderSettings.fogColor;

		Material stone = FilmStone(new Color(0.46f, 0.42f, 0.4f), 5, 5f, 3f);
		Material floorMat = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Flagstones(new Color(0.4f, 0.37f, 0.35f), 9) };
		// A tiling of 8 by 12 on the 20 by 30 floor gives 2.5 units per flagstone in both
		// directions.
		floorMat.mainTextureScale = new Vector2(8f, 12f);
		Material iron = FilmMat(new Color(0.1f, 0.1f, 0.11f), 0.5f, 0.6f);
		Material wood = FilmMat(new Color(0.26f, 0.16f, 0.09f), 0.15f, 0f);
		Material hotMetal = FilmMat(new Color(0.75f, 0.55f, 0.2f), 0.6f, 0.7f);
		Material leather = FilmMat(new Color(0.3f, 0.18f, 0.12f), 0.1f, 0f);
		// A low vaulted hall.
		FilmBox(new Vector3(0f, -0.15f, 2f), new Vector3(20f, 0.3f, 30f), floorMat, null);
		// The floor top sits at 0 and the roof underside at 8.0, so the 8-high walls centred at y
		// 4 fill the gap exactly; the floor spans z -13 to 17.
		FilmBox(new Vector3(0f, 8.15f, 2f), new Vector3(20f, 0.3f, 30f), stone, null);
		FilmBox(new Vector3(-10f, 4f, 2f), new Vector3(0.6f, 8f, 30f), stone, null);
		FilmBox(new Vector3(10f, 4f, 2f), new Vector3(0.6f, 8f, 30f), stone, null);
		FilmBox(new Vector3(0f, 4f, 15f), new Vector3(20f, 8f, 0.6f), stone, null);
		FilmBox(new Vector3(0f, 4f, -13f), new Vector3(20f, 8f, 0.6f), stone, null);

		// Three pillars each side carry the roof.
		foreach (float s in new float[] { -1f, 1f })
			foreach (float z in new float[] { -6f, 1f, 8f })
				FilmColumn(new Vector3(s * 6.8f, 0f, z), 8f, 0.7f, stone);

		// The hearth alcove behind the smith holds the furnace and its glowing mouth.
		FilmBox(new Vector3(0f, 1.9f, 12.6f), new Vector3(7f, 3.8f, 4f), stone, null);
		// mouthMat is kept because the fire run later pushes its colour above 1 towards white, and
		// the sword run brings it back to this starting value.
		Material mouthMat = PitSprite(PitLavaTex(8, false), new Color(1f, 0.75f, 0.5f, 1f), 2600);
		// The quad sits at z 10.57, just in front of the alcove's front face at 10.6 (12.6 minus
		// half of its depth of 4).
		HallQuad(FR, new Vector3(0f, 1.45f, 10.57f), Vector3.zero, new Vector2(2.8f, 1.7f), mouthMat);
		// An iron frame around the furnace mouth, and the hood above it.
		FilmBox(new Vector3(0f, 2.45f, 10.55f), new Vector3(3.4f, 0.35f, 0.2f), iron, null);
		FilmBox(new Vector3(-1.6f, 1.45f, 10.55f), new Vector3(0.3f, 2.2f, 0.2f), iron, null);
		FilmBox(new Vector3(1.6f, 1.45f, 10.55f), new Vector3(0.3f, 2.2f, 0.2f), iron, null);
		GameObject hood = PitObj("Hood", FR, PitCone(4.2f, 1.3f, 3.8f, 8f, 4, false, false, 3f), iron);
		hood.transform.localPosition = new Vector3(0f, 0f, 12.2f);
		// The furnace fire starts at a rate of 90; the fire run raises it to 90 + 260 = 350, and
		// the sword run lerps it from 350 back to 90.
		ParticleSystem forgeFire = PitEmitter(FR, new Vector3(0f, 0.9f, 11.1f), 0.9f, 90f,
			new Vector2(0.6f, 1.3f), new Vector2(0.5f, 1f), 2.6f,
			PitGrad(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.5f, 0.1f), new Color(0.5f, 0.08f, 0.02f), 0.9f),
			-0.02f, false);
		// A Unity module struct writes through to its particle system, so setting fe.rateOverTime
		// inside later delegates changes forgeFire.
		ParticleSystem.EmissionModule fe = forgeFire.emission;
		// The base intensity of 2.4 is the floor of both flicker ramps below: it rises to 2.4 + 5
		// = 7.4, then falls from 7.4 back to 2.4.
		Light forgeLight = FilmLight(new Vector3(0f, 2.2f, 8.6f), new Color(1f, 0.5f, 0.2f), 20f, 2.4f, true);
		// The bellows are kept so the fire run can pump their height between 0.5 and 1.0.
		GameObject bellows = FilmBox(new Vector3(3.9f, 1f, 10.4f), new Vector3(1.6f, 1f, 2.2f), leather, null);
		// The anvil and its rod of metal.
		FilmBox(new Vector3(3.9f, 0.3f, 10.4f), new Vector3(1.8f, 0.6f, 2.4f), wood, null);
		FilmBox(new Vector3(2.9f, 1f, 10.9f), new Vector3(1.4f, 0.16f, 0.16f), hotMetal, null);
		// Tools and tubs about the forge floor.
		FilmBox(new Vector3(0f, 0.3f, 5f), new Vector3(0.9f, 0.6f, 0.6f), wood, null);
		FilmBox(new Vector3(0f, 0.74f, 5f), new Vector3(1.5f, 0.3f, 0.5f), iron, null);
		FilmBox(new Vector3(-0.95f, 0.76f, 5f), new Vector3(0.5f, 0.16f, 0.26f), iron, null);
		FilmBox(new Vector3(-3.4f, 0.35f, 6.2f), new Vector3(2.6f, 0.7f, 1f), wood, null);
		// The cooling tub's water, faintly lit.
		HallQuad(FR, new Vector3(-3.4f, 0.66f, 6.2f), new Vector3(90f, 0f, 0f), new Vector2(2.3f, 0.75f),
			FilmGlow(new Color(0.08f, 0.2f, 0.3f), 0.6f));
		// Racked blades along the side walls.
		foreach (float s in new float[] { -1f, 1f }) {
			FilmBox(new Vector3(s * 9.5f, 2f, 4f), new Vector3(0.3f, 3.2f, 5f), wood, null);
			// Six blades stand at z 2 to 6, 0.8 apart; their heights cycle 2.2, 2.5, 2.8 through k
			// % 3, and each is tilted 6 degrees towards its own wall side.
			for (int k = 0; k < 6; k++)
				FilmBox(new Vector3(s * 9.25f, 2.1f, 2f + k * 0.8f), new Vector3(0.06f, 2.2f + (k % 3) * 0.3f, 0.12f),
					iron, null).transform.localRotation = Quaternion.Euler(0f, 0f, s * 6f);
		}
		foreach (float s in new float[] { -1f, 1f })
			FilmBrazier(new Vector3(s * 4.6f, 0f, 1.5f), 1.1f, stone, 1.8f);
		FilmLight(new Vector3(0f, 6f, -4f), new Color(0.5f, 0.55f, 0.8f), 22f, 0.5f, false);

		// The clanhall: the smith, the elder and three of the clan.
		FilmActor("Smith", "DWF_Worker_A_brown", new Vector3(1.25f, 0f, 5.25f), -90f, 1.42f);
		FilmActor("Elder", "DWF_Priest_A_red", new Vector3(-4.6f, 0f, 8.6f), 130f, 1.40f);
		FilmActor("ClanA", "DWF_Heavy_Infantry_A_tan", new Vector3(4.2f, 0f, 7.2f), -140f, 1.42f);
		FilmActor("ClanB", "DWF_Worker_B_red", new Vector3(5.6f, 0f, 5.1f), -110f, 1.36f);
		FilmActor("ClanC", "DWF_Light_Infantry_A_brown", new Vector3(-5.4f, 0f, 4.2f), 100f, 1.40f);
		FoeModel smith = FilmModel("Smith");
		// The party, in a loose clutch by the door and at the front.
		List<GameObject> heroes = FilmParty(new Vector3(-0.6f, 0f, -0.2f), 12f, 1.15f);
		AudioSource furnace = FilmSound("FIRE_Hot_Furnice_Smooth_loop_mono", 0.45f, 0.9f, true);
		FilmNote("The forge of the Clanhall, lit again after an age of cold.", null);
		// The opening note stays up for the whole dolly and is cleared as soon as the dolly
		// returns.
		yield return FilmDolly(6f, new Vector3(-6.5f, 4.6f, -10f), new Vector3(0f, 1.5f, 8f),
			new Vector3(-3.2f, 2f, -3.4f), new Vector3(0.6f, 1.2f, 6f), 60f, 52f);
		FilmNote(null, null);

		// The skull is brought out and carried to the smith.
		Transform skull = new GameObject("Skull of Roba").transform;
		// Parenting with worldPositionStays false keeps the skull's local values relative to FR,
		// and all positions below are local.
		skull.SetParent(FR, false);
		Material bone = FilmMat(new Color(0.86f, 0.82f, 0.7f), 0.3f, 0f);
		FilmPrim(PrimitiveType.Sphere, new Vector3(0f, 0.06f, 0f), new Vector3(0.34f, 0.36f, 0.4f), bone, skull);
		FilmBox(new Vector3(0f, -0.12f, 0.08f), new Vector3(0.22f, 0.14f, 0.2f), bone, skull);
		foreach (float s in new float[] { -1f, 1f })
			FilmPrim(PrimitiveType.Sphere, new Vector3(s * 0.08f, 0.05f, 0.17f), new Vector3(0.09f, 0.1f, 0.06f),
				iron, skull);
		Vector3 hp0 = heroes.Count > 0 ? heroes[heroes.Count / 2].transform.localPosition : Vector3.zero;
		skull.localPosition = hp0 + new Vector3(0.2f, 1.25f, 0.5f);
		FilmCam(new Vector3(-2.2f, 1.6f, 1.6f), new Vector3(0.9f, 1.3f, 5.2f), 46f, true);
		yield return FilmSay("THE SMITH", "\"The Skull of Roba. I had stopped believing anyone would carry it this far. "
			+ "Stand back from the fire: it has waited an age for this.\"");
		// Sin(k * PI) is 0 at both ends and 1 at the midpoint, so the skull rises 0.5 in the
		// middle without shifting the endpoints; it also turns from 160 to 380 degrees.
		yield return FilmRun(2.6f, delegate (float k) {
			float j = Ease(k);
			skull.localPosition = Vector3.Lerp(hp0 + new Vector3(0.2f, 1.25f, 0.5f),
				new Vector3(0.75f, 1.25f, 5.2f), j) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.5f;
			skull.localRotation = Quaternion.Euler(0f, 160f + k * 220f, 0f);
		});

		// It goes into the fire; the bellows work and the fire flares.
		if (smith != null) smith.Attack();
		FilmCam(new Vector3(-1.2f, 1.9f, 5.6f), new Vector3(0f, 1.5f, 10.6f), 50f, true);
		yield return FilmRun(1.5f, delegate (float k) {
			skull.localPosition = Vector3.Lerp(new Vector3(0.75f, 1.25f, 5.2f), new Vector3(0f, 1.3f, 10.9f), Ease(k))
				+ Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.6f;
		});
		// The skull is hidden rather than destroyed, at the moment it reaches the furnace mouth at
		// z 10.9.
		skull.gameObject.SetActive(false);
		Sfx.Play("fire", 1f, 0.6f);
		FilmSound("MAGIC_SPELL_Slow_In_Muffled_Boom_mono", 0.8f, 0.9f, false);
		filmShake = 0.08f; filmWhite = 0.35f;
		FilmNote("The fire takes the skull, and roars.", null);
		// Over this run the fire builds: the emission rate goes from 90 to 350, the flicker from
		// 2.4 to 7.4 and the furnace pitch from 0.9 to 1.4, while the bellows pulse at 26 radians
		// per unit of k.
		yield return FilmRun(4.2f, delegate (float k) {
			float boom = 0.75f + 0.25f * Mathf.Sin(k * 26f);
			bellows.transform.localScale = new Vector3(1.6f, 1f * boom, 2.2f);
			fe.rateOverTime = 90f + 260f * k;
			FilmFlickerSet(forgeLight, 2.4f + 5f * k);
			forgeLight.color = Color.Lerp(new Color(1f, 0.5f, 0.2f), new Color(1f, 0.9f, 0.75f), k);
			// The furnace mouth glows white.
			mouthMat.color = Color.Lerp(new Color(1f, 0.75f, 0.5f), new Color(2.4f, 2.2f, 1.9f), k);
			filmShake = 0.010f + 0.020f * k;
			// Writing filmPos directly pushes the camera from the framing set above towards the
			// furnace.
			filmPos = Vector3.Lerp(new Vector3(-1.2f, 1.9f, 5.6f), new Vector3(-0.5f, 1.7f, 7.2f), Ease(k));
			if (furnace != null) furnace.pitch = 0.9f + 0.5f * k;
		});
		FilmNote(null, null);
		// Then the anvil: the white-hot shape becomes a blade.
		GameObject blade = FilmBox(new Vector3(0.05f, 0.93f, 5f), new Vector3(0.7f, 0.05f, 0.12f),
			FilmGlow(new Color(1f, 0.55f, 0.15f), 3f), null);
		// The blade's material is fetched once so that each blow can recolour it and its emission.
		Material bladeMat = blade.GetComponent<Renderer>().sharedMaterial;
		Light bladeLight = FilmLight(new Vector3(0f, 1.3f, 4.8f), new Color(1f, 0.6f, 0.25f), 6f, 2.5f, false);
		ParticleSystem sparks = FilmBurst(new Vector3(0f, 0.98f, 5f), new Color(1f, 0.75f, 0.3f),
			6f, 0.07f, 0.8f, 1.2f);
		FilmCam(new Vector3(-1.9f, 1.25f, 3.3f), new Vector3(0.3f, 1f, 5.1f), 44f, true);
		yield return FilmSay(null, "What comes out of the fire is not bone any more. The smith draws it onto the anvil, "
			+ "white-hot, and lifts his hammer.");
		// Six blows are struck, and the loop ends early once filmSkipAll is set.
		for (int k = 0; k < 6 && !filmSkipAll; k++) {
			if (smith != null) smith.Attack();
			// The wait is half the smith's attack length, capped at 0.45, so the clang lands
			// mid-swing; 0.3 is used when there is no smith.
			yield return FilmWait(smith != null ? Mathf.Min(0.45f, smith.AttackLength * 0.5f) : 0.3f);
			Sfx.Play("armorhit", 1f, 0.62f + k * 0.03f);
			// The spark count grows with each blow: 45, 57, 69 and so on up to 105.
			sparks.Emit(45 + k * 12);
			filmShake = 0.05f + k * 0.008f; filmWhite = Mathf.Max(filmWhite, 0.10f);
			bladeLight.intensity = 6f;
			// The metal cools towards a working blade as the blows fall.
			float w = (k + 1f) / 6f;
			float wi = w * w;
			blade.transform.localScale = new Vector3(Mathf.Lerp(0.7f, 1.7f, w), Mathf.Lerp(0.05f, 0.025f, w), Mathf.Lerp(0.12f, 0.10f, w));
			Color c = Color.Lerp(new Color(1f, 0.55f, 0.15f), new Color(0.55f, 0.7f, 1f), wi);
			bladeMat.color = c;
			// Emission strength falls from 3 to 1.6 as the blade cools.
			bladeMat.SetColor("_EmissionColor", c * Mathf.Lerp(3f, 1.6f, w));
			bladeLight.color = c;
			// The camera cuts on the third and fifth blows.
			if (k == 2) FilmCam(new Vector3(2.6f, 1.9f, 2.6f), new Vector3(0f, 1f, 5.1f), 50f, true);
			if (k == 4) FilmCam(new Vector3(-0.2f, 1.35f, 3.4f), new Vector3(0.2f, 1f, 5.1f), 38f, true);
			// Each blow resets the light to 6, and this run lets it decay to 2.5 over 0.55.
			yield return FilmRun(0.55f, delegate (float j) {
				bladeLight.intensity = Mathf.Lerp(6f, 2.5f, j);
			});
		}

		// The finished sword rises from the anvil and is carried to the tub.
		blade.SetActive(false);
		GameObject sword = MakeRitualSword(FR);
		Transform swordT = sword.transform;
		swordT.localScale = Vector3.one * 1.25f;
		// The sword's child light is animated below for intensity and range.
		Light swordLight = sword.GetComponentInChildren<Light>();
		swordLight.intensity = 2f;
		swordT.localPosition = new Vector3(0.05f, 0.95f, 5f);
		swordT.localRotation = Quaternion.Euler(0f, 0f, 90f);
		FilmCam(new Vector3(-1.4f, 1.7f, 3.6f), new Vector3(-3.2f, 0.8f, 6.2f), 50f, true);
		// The sword arcs 0.7 high on its way to the tub and rolls from 90 to 180 degrees.
		yield return FilmRun(1.6f, delegate (float k) {
			float j = Ease(k);
			swordT.localPosition = Vector3.Lerp(new Vector3(0.05f, 0.95f, 5f), new Vector3(-3.3f, 1.5f, 6.2f), j)
				+ Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.7f;
			swordT.localRotation = Quaternion.Slerp(Quaternion.Euler(0f, 0f, 90f), Quaternion.Euler(0f, 0f, 180f), j);
		});
		// Steam climbs from the tub as the sword is quenched.
		ParticleSystem cling = PitEmitter(FR, new Vector3(-3.4f, 0.7f, 6.2f), 0.5f, 140f,
			new Vector2(0.8f, 1.8f), new Vector2(1.2f, 2.4f), 2.2f,
			PitGrad(new Color(0.95f, 0.97f, 1f), new Color(0.8f, 0.85f, 0.9f), new Color(0.6f, 0.62f, 0.66f), 0.55f),
			-0.05f, true);
		ParticleSystem.EmissionModule cle = cling.emission;
		Sfx.Play("splash", 1f, 0.7f);
		Sfx.Play("fire", 0.7f, 1.6f);
		// Clamp01(k * 3) finishes the dip in the first third of the run and then holds; steam
		// falls from 140 to 56, after which the rate is set to 12 to leave a wisp.
		yield return FilmRun(2.2f, delegate (float k) {
			swordT.localPosition = Vector3.Lerp(new Vector3(-3.3f, 1.5f, 6.2f),
				new Vector3(-3.3f, 0.75f, 6.2f), Mathf.Clamp01(k * 3f));
			cle.rateOverTime = 140f * (1f - k * 0.6f);
		});
		cle.rateOverTime = 12f;
		FilmCam(new Vector3(-0.6f, 1.2f, 1.2f), new Vector3(0f, 2.3f, 5f), 50f, true);
		// Each clan member cheers with a random value, so they do not move in step; a missing
		// model is skipped.
		foreach (string hn in new string[] { "Elder", "ClanA", "ClanB", "ClanC" }) {
			FoeModel fm = FilmModel(hn);
			if (fm != null) fm.Cheer(true, Random.value);
		}
		FilmSound("CROWD_Cheer_On_01_mono_loop", 0.25f, 0.8f, false);
		Sfx.Play("levelup", 0.8f, 1f);
		FilmSwordAura aura = FilmSwordShimmer(sword, 1.25f, 70f);
		aura.power = 0f;
		// Aura power stays 0 until k is about 0.19 and reaches 1 at about 0.81.
		yield return FilmRun(3.0f, delegate (float k) {
			aura.power = Ease(Mathf.Clamp01(k * 1.6f - 0.3f));
			float j = Ease(k);
			swordT.localPosition = Vector3.Lerp(new Vector3(-3.3f, 0.75f, 6.2f),
				new Vector3(0f, 2.3f, 5f), j);
			swordT.localRotation = Quaternion.Slerp(Quaternion.Euler(0f, 0f, 180f),
				Quaternion.Euler(0f, k * 360f, 0f), j);
			swordLight.intensity = 2f + 4f * j;
			swordLight.range = 7f + 8f * j;
			// These three lines undo the fire run, bringing the flicker, mouth colour and emission
			// rate back to their resting values.
			FilmFlickerSet(forgeLight, Mathf.Lerp(7.4f, 2.4f, k));
			mouthMat.color = Color.Lerp(new Color(2.4f, 2.2f, 1.9f), new Color(1f, 0.75f, 0.5f), k);
			fe.rateOverTime = Mathf.Lerp(350f, 90f, k);
		});

		// Released, the sword turns slowly in the air.
		PitSpin spin = sword.AddComponent<PitSpin>();
		spin.dps = 70f;
		yield return FilmSay("THE SMITH", "\"It is done, and it is not mine to give. A blade like this chooses its own "
			+ "road. You will find it waiting on the Island of Woe, where the dead keep what the living forge.\"");
		FilmSound("SPACE_WARP_Complex_01_Deep_mono", 0.6f, 1.3f, false);
		// Because the rise follows k * k * 9, the sword accelerates up to y 11.3, and filmLook
		// follows it.
		yield return FilmRun(1.8f, delegate (float k) {
			swordT.localPosition = new Vector3(0f, 2.3f + k * k * 9f, 5f);
			spin.dps = 70f + 1400f * k;
			swordLight.intensity = 6f + 20f * k;
			filmLook = swordT.localPosition;
		});
		// A white flash covers the sword's disappearance and the burst at y 6.
		filmWhite = 0.9f;
		sword.SetActive(false);
		FilmFx("Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange",
			new Vector3(0f, 6f, 5f), 2f, 4f);
		Sfx.Play("sun", 0.8f, 0.8f);
		// This framing reuses the third position and nearly the fourth look point given to the
		// opening dolly.
		FilmCam(new Vector3(-3.2f, 2f, -3.4f), new Vector3(0.6f, 1.6f, 6f), 55f, true);
		yield return FilmWait(1.2f);
		yield return FilmSay(null, "The Sword of Freedom is forged. Seek it on the Isle of Woe, in Magan beneath the world.");
		FilmEnd();
	}
	}
}
