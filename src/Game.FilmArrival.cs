/*
 * Builds one of four arrival scenes from primitive shapes under FR, places the player's party and
 * extra figures, then plays a timed camera move through a sequence of FilmRun steps. The id picks
 * the set (81 a fen, 87 a harbour, 90 the capital with a drawbridge, any other id the reef), and
 * every branch leaves a start and end camera pose in p0/l0 and p1/l1. Id 81 then runs its own
 * barge crossing and returns early, while the others share one panning shot. Each FilmRun callback
 * rewrites filmPos and filmLook every frame, and a press of filmNext during the first pan sets
 * filmSkipAll, which suppresses the drawbridge sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    /// <summary>Arrival / opening scenes.</summary>
    public partial class Game : MonoBehaviour
    {
        const float BannerLife = 3.2f;
        const float GemQueenH = 13f;
        /// <summary>
        /// Camera position that the FilmRun callbacks below overwrite every frame; the drawbridge
        /// step reads it back so its move starts from wherever the previous pan ended.
        /// </summary>
        Vector3 filmPos;

        /// <summary>
        /// Coroutine that builds the set for id, starting with FilmBegin, and always ends with
        /// FilmEnd, either at the end of the barge crossing or after the closing wait.
        /// </summary>
        IEnumerator FilmArrival(int id)
        {
            FilmBegin("arrive" + id, true, 1);
            // A texture scale of 2 repeats the plank texture twice across each face it is put on.
            Material planks = new Material(Shader.Find("Standard")){mainTexture=ProceduralArt.Planks(new Color(.42f,.32f,.22f),3)};
            planks.mainTextureScale = new Vector2(2, 2);
            Material tree = FilmMat(new Color(.16f,.12f,.09f), .1f, 0);
            Material stoneA = FilmStone(new Color(.56f,.55f,.53f), 4, 6, 3);
            Material thatch = FilmMat(new Color(.45f,.2f,.14f), .1f, 0);
            Material mossy = FilmRock(new Color(.50f,.44f,.24f), 12, 3);
            // Seeded with the id, so the jittered house, tree and building layouts come out the
            // same each time a given arrival plays.
            System.Random blobs = new System.Random(id);
            // Only the fen branch fills this: houses 0, 1 and 2 each add the centre of their
            // walkway, so it holds three spots when id is 81 and stays empty otherwise.
            List<Vector3> armed = new List<Vector3>();    // spots on the walkways for the extra figures
            // Stays null except for id 90, and the drawbridge step at the end runs only when it is
            // set.
            Transform drawHinge = null;                   // the one thing we will move
            Vector3 p0, p1, l0, l1;

            // Any id other than 81, 87 and 90 falls through to the reef.
            if (id == 81) {                               // the Bog of Mists · a fen
                Color mist = new Color(.36f,.42f,.34f);
                RenderSettings.fogColor = mist; RenderSettings.fogDensity = .02f;
                RenderSettings.ambientLight = new Color(.40f,.46f,.40f);
                cam.backgroundColor = mist;
                Material bog = FilmMat(new Color(.10f,.14f,.09f), .85f, 0);
                PitObj("Bog", FR, FilmDisc(260,0,36,0), bog);
                for (int i = 0; i < 16; i++) {            // lake houses
                    // Four columns at x = -16.5, -5.5, 5.5 and 16.5 and four rows from z = 24 in
                    // steps of 12, each nudged by up to 4 units; e.g. i = 6 gives column 1 (x
                    // about -5.5) and row 1 (z about 36).
                    float x = (i%4-1.5f)*11 + (float)blobs.NextDouble()*4, z = 24 + (i/4)*12 + (float)blobs.NextDouble()*4;
                    float s = 3 + (float)blobs.NextDouble()*1.6f;
                    // Four stilts at the corners of a square of half-width 0.8·s, so the stilts
                    // scale with each house.
                    foreach (float px in new float[]{-1,1}) foreach (float pz in new float[]{-1,1})
                        FilmBox(new Vector3(x+px*s*.8f, 1.3f, z+pz*s*.8f), new Vector3(.24f,2.6f,.24f), tree);
                    FilmBox(new Vector3(x,2.7f,z), new Vector3(s*2.2f,.2f,s*2.2f), planks);
                    FilmBox(new Vector3(x,4,z), new Vector3(s*1.7f,2.4f,s*1.7f), planks);
                    // The cone is built with its base at its own origin and then moved to the
                    // house's x and z, so the height values passed to PitCone set where the roof
                    // sits.
                    PitObj("Thatch", FR, PitCone(s*1.5f, .2f, 5.2f, 7.4f, 4, false,false, 3), mossy).transform.localPosition = new Vector3(x,0,z);
                    // Columns are 11 apart, so a 7-long walkway centred 5.5 to the east bridges
                    // most of the gap to the next house; the last column (i%4 == 3) has no
                    // neighbour to the east and gets none.
                    if (i%4!=3) { FilmBox(new Vector3(x+5.5f,2.72f,z), new Vector3(7,.14f,1.3f), planks); if (i<4) armed.Add(new Vector3(x+5.5f,2.79f,z)); }
                    // Only i = 0, 3, 6, 9, 12 and 15 pass, so six of the sixteen houses get a
                    // flame and a light.
                    if (i%3==0) { HallFlame(FR, new Vector3(x+s*.9f,3.3f,z-s*.9f), .5f); FilmLight(new Vector3(x+s,3.6f,z-s), new Color(1,.7f,.4f), 9, 1.4f, true); }
                }
                for (int i = 0; i < 30; i++) {            // trees at funny angles, because this is a fen
                    float x = -60 + (float)blobs.NextDouble()*120, z = -10 + (float)blobs.NextDouble()*90;
                    // Each trunk is tilted by up to ±10 degrees on x and z, drawing four more
                    // numbers from blobs per tree.
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(x,2.5f,z), new Vector3(.3f,2.5f+(float)blobs.NextDouble()*2,.3f), tree).transform.localRotation = Quaternion.Euler((float)blobs.NextDouble()*20-10,0,(float)blobs.NextDouble()*20-10);
                }
                for (int i = 0; i < 8; i++) {             // green lanterns
                    // Lanterns run along x from -30 to 26 in steps of 8, with heights cycling
                    // through 1, 1.5 and 2.
                    Vector3 w = new Vector3(-30+i*8, 1+(i%3)*.5f, 6+(i%4)*14);
                    FilmPrim(PrimitiveType.Sphere, w, Vector3.one*.2f, FilmGlow(new Color(.35f,.9f,.4f),1.3f));
                    FilmLight(w, new Color(.5f,1,.5f), 7, 1.4f, true);
                }
                // Ten emitters 9 units apart along x, with z cycling through 10, 32 and 54.
                for (int i = 0; i < 10; i++) PitEmitter(FR, new Vector3(-40+i*9, .2f, 10+(i%3)*22), 4,5, new Vector2(5,9), new Vector2(7,11), .5f, PitGrad(new Color(.80f,.85f,.8f), new Color(.7f,.75f,.7f), new Color(.6f,.65f,.6f),.22f), 0, true);
                p0 = new Vector3(-22,9,-18); l0 = new Vector3(0,3,26); p1 = new Vector3(-6,4,4); l1 = new Vector3(6,3.2f,30);
            } else if (id == 87) {                        // Edain · one wharf, one light, peaked roofs
                Material sea = new Material(Shader.Find("Standard")){mainTexture=ProceduralArt.Water(new Color(.05f,.20f,.40f),new Color(.55f,.78f,.95f),3)};
                // The sea texture is tiled 120 times across the 500-unit disc.
                sea.mainTextureScale = new Vector2(120,120); sea.SetFloat("_Glossiness",.86f);
                PitObj("Harbour", FR, FilmDisc(500,0,40,0), sea);
                FilmBox(new Vector3(0,.6f,40), new Vector3(160,1.4f,30), stoneA);
                FilmBox(new Vector3(-50,.6f,6), new Vector3(8,1.4f,60), stoneA);
                PitObj("Light tower", FR, PitCone(3,2.2f,1.2f,16,12,false,false,4), stoneA).transform.localPosition = new Vector3(-50,0,-20);
                FilmPrim(PrimitiveType.Sphere, new Vector3(-50,17,-20), Vector3.one*2, FilmGlow(new Color(1,.85f,.5f),3));
                FilmLight(new Vector3(-50,17,-20), new Color(1,.85f,.5f), 60, 2, true);
                for (int i = 0; i < 12; i++) { float x = -66+i*12, h = 6+(float)blobs.NextDouble()*5;  // houses along the quay
                    // House boxes sit on the quay at y 1.3 and are centred at half their height,
                    // so their tops land at 1.3 + h; every third one is stone.
                    FilmBox(new Vector3(x,1.3f+h*.5f,44+(i%2)*3), new Vector3(10,h,9), i%3==0?stoneA:planks);
                    // The roof is placed at 1.3 + h, exactly on the box top, and turned 45 degrees
                    // about y.
                    GameObject roof = PitObj("Roof", FR, PitCone(7.6f,.3f,0,3.6f,4,false,false,3), thatch); roof.transform.localPosition = new Vector3(x,1.3f+h,44+(i%2)*3); roof.transform.localRotation=Quaternion.Euler(0,45,0); }
                for (int i = 0; i < 4; i++) {             // moored boats, gently
                    // Each hull is an empty parent so the FerryBob added to it moves every piece
                    // built below as one.
                    Transform ship = new GameObject("Moored ship").transform; ship.SetParent(FR,false);
                    ship.localPosition = new Vector3(-30+i*19, 0, 20-(i%2)*4); ship.localRotation=Quaternion.Euler(0,90+(i%2)*8,0);
                    ship.gameObject.AddComponent<FerryBob>().baseY=0;
                    FilmBox(new Vector3(0,.6f,0), new Vector3(3.2f,2,11), tree, ship);
                    FilmBox(new Vector3(0,1.62f,0), new Vector3(3.2f,.08f,10.8f), planks, ship);
                    // Two slanted planks near z = 6.6, turned by ∓26 degrees, narrow the bow.
                    foreach (float side in new[]{-1f,1f}) FilmBox(new Vector3(side*.9f,.6f,6.6f), new Vector3(.3f,2,4), tree, ship).transform.localRotation=Quaternion.Euler(0,-side*26,0);
                    FilmPrim(PrimitiveType.Cylinder, new Vector3(0,6.5f,.5f), new Vector3(.28f,5,.28f), tree, ship);
                    FilmBox(new Vector3(0,9.4f,.5f), new Vector3(7,.5f,.5f), FilmMat(new Color(.85f,.8f,.68f),.1f,0), ship);
                    FilmBox(new Vector3(0,2.6f,-3.8f), new Vector3(3.2f,2,2.6f), tree, ship);
                }
                // Eight dock figures, one name per index i below, so the array length must match
                // the loop count.
                string[] dock = {"BRB_Worker_tan","WK_Worker_A_blue","BRB_Light_Infantry_A_brown","WK_Mage_A_red","Assassin_2","BRB_Worker_brown","WK_Worker_B_green","BRB_Archer_green"};
                for (int i = 0; i < 8; i++) FilmActor("Dock"+i, dock[i], new Vector3(-24+i*6.5f,1.3f,30+(i%3)*2), 120+i*47, 1.8f);
                // Barrels every 5.6 units along the wharf; i = 0, 3, 6 and 9 also get a crate
                // beside them.
                for (int i = 0; i < 10; i++) { FilmPrim(PrimitiveType.Cylinder, new Vector3(-28+i*5.6f,1.9f,27),new Vector3(.9f,.6f,.9f),planks); if (i%3==0) FilmBox(new Vector3(-26+i*5.6f,1.9f,28.4f),new Vector3(1.3f,1.2f,1.3f),             planks); }
                p0 = new Vector3(30,14,-30); l0 = new Vector3(-6,3,30); p1 = new Vector3(8,4.5f,8); l1 = new Vector3(-10, 4, 34);
            } else if (id == 90) {       // the capital · an outer wall, four towers, a keep
                Material sq = new Material(Shader.Find("Standard")){mainTexture=ProceduralArt.Flagstones(new Color(.5f,.5f,.5f),6)};
                sq.mainTextureScale=new Vector2(40,40);
                PitObj("Ground", FR, FilmDisc(300,0,36,0), sq);
                Material blue = FilmMat(new Color(.15f,.2f,.5f),.1f,0);
                foreach (float side in new[]{-1f,1f}) {   // wall and towers
                    // Each wall is 56 long centred at x = ±34, covering x 6 to 62 on each side and
                    // leaving a 12-unit gap for the gate.
                    FilmBox(new Vector3(side*34,7,30), new Vector3(56,14,4), stoneA);
                    // Fourteen merlons per side from x = 8 to 60 along the wall top.
                    for (int i = 0; i < 14; i++) FilmBox(new Vector3(side*(8+i*4), 14.7f, 28.3f), new Vector3(2.2f,1.4f,.8f), stoneA);
                    PitObj("Gate tower", FR, PitCone(4.6f,4.2f,0,20,12,false,false,5), stoneA).transform.localPosition = new Vector3(side*7.6f,0,29f);
                    PitObj("Tower cap", FR, PitCone(5.2f,.2f,20,25,12,false,false,4), blue).transform.localPosition = new Vector3(side*7.6f,0,29f);
                    HallQuad(FR, new Vector3(side*7.6f,11,24.3f), Vector3.zero, new Vector2(2,6), blue); // banners on the gate towers
                }
                // Lintel over the gap, spanning y 8 to 14 between the gate towers.
                FilmBox(new Vector3(0,11,30), new Vector3(12,6,4), stoneA);
                FilmBox(new Vector3(0,.02f,26.1f), new Vector3(130,.04f,3), FilmMat(new Color(.05f,.09f,.12f),.9f,0));  // the moat
                // the drawbridge. An object means something is going to happen to it.
                drawHinge = new GameObject("Drawbridge").transform; drawHinge.SetParent(FR,false); drawHinge.localPosition = new Vector3(0,.16f,28.1f);
                // Centred 3.9 up and 7.8 tall, so the bridge stands upright from the hinge until
                // it is lowered.
                FilmBox(new Vector3(0,3.9f,0), new Vector3(5.8f,7.8f,.3f), planks, drawHinge);
                foreach (float s in new[]{.9f,3.9f,6.9f}) FilmBox(new Vector3(0,s,-.17f), new Vector3(5.8f,.35f,.06f), tree, drawHinge);
                foreach (float s in new[]{-1f,1f}) FilmBox(new Vector3(s*2.75f,3.9f,-.17f), new Vector3(.3f,7.8f,.06f), tree, drawHinge);
                Material rust = FilmMat(new Color(.17f,.17f,.19f), .45f, .75f);
                foreach (float s in new[]{-1f,1f}) {
                    // Chain anchor on the wall face above the gate, one per side.
                    Vector3 b = new Vector3(s*2.55f,9.3f,27.9f);
                    FilmBox(b + new Vector3(0,0,.06f), new Vector3(.7f,.8f,.12f), FilmMat(new Color(.02f,.02f,.025f),.1f,0));
                    FilmBox(b + new Vector3(0,.46f,0), new Vector3(.9f,.14f,.2f), rust);     // upper bracket
                    FilmBox(b + new Vector3(0,-.46f,0), new Vector3(.9f,.14f,.2f), rust);    // lower bracket
                    foreach (float dx in new[]{-.4f,.4f}) FilmBox(b + new Vector3(dx,0,0), new Vector3(.12f,.9f,.2f), rust);
                    // Iron fitting near the top of the bridge, parented to the hinge so it moves
                    // with the bridge and gives the chain a moving end.
                    GameObject brEnd = FilmBox(new Vector3(s*2.55f,7.45f,-.26f), new Vector3(.34f,.34f,.14f), rust, drawHinge);
                    FilmChain link = new GameObject("Drawbridge chain").AddComponent<FilmChain>();
                    link.transform.SetParent(FR, false); link.transform.localPosition = b;
                    // PINNED to the knuckle · so the chain visibly hauls the whole bridge up.
                    link.end = brEnd.transform;
                    // Forty-six links alternate a flat and an upright shape so neighbouring links
                    // read as interlocked.
                    for (int i = 0; i < 46; i++)
                        link.links.Add(FilmBox(Vector3.zero, i%2==0 ? new Vector3(.2f,.07f,.30f) : new Vector3(.07f,.2f,.30f), rust, link.transform).transform);
                }
                FilmBox(new Vector3(0,.04f,31), new Vector3(6,.08f,6), sq);     // the little bridge in the middle
                FilmLight(new Vector3(0,5,33), new Color(1,.8f,.55f), 16, 1.6f, false);
                PitObj("Officials' tower", FR, PitCone(7,6,0,44,8,false,false,6), stoneA).transform.localPosition = new Vector3(18,0,62);
                PitObj("Officials' roof", FR, PitCone(8,.3f,44,54,8,false,false,4), blue).transform.localPosition = new Vector3(18,0,62);
                for (int i = 0; i < 14; i++) {            // the city behind it
                    // Houses step 8 along x from -50; height 8–16 and depth 46–66 come from blobs.
                    float x = -50+i*8, h = 8+(float)blobs.NextDouble()*8, z = 46+(float)blobs.NextDouble()*20;
                    // i = 6 and 7 would sit at x = -2 and 6; skipping them keeps the street toward
                    // the keep open.
                    if (i!=6 && i!=7) FilmBox(new Vector3(x,h*.5f,z), new Vector3(7,h,7), stoneA);
                }
                for (int i = 0; i < 6; i++) foreach (float side in new[]{-1f,1f}) {
                    // Six rows per side, z from 40 to 85 in steps of 9, with heights cycling
                    // through 6, 8 and 10.
                    float h = 6+(i%3)*2, z = 40+i*9;
                    FilmBox(new Vector3(side*7.2f,h*.5f,z), new Vector3(6,h,7.5f), i%2==0?stoneA:planks);
                    if (i%2==0) { HallFlame(FR, new Vector3(side*3.9f,3.2f,z), .5f); FilmLight(new Vector3(side*3.2f,3.2f,z), new Color(1,.72f,.4f), 10, 1.4f, true); }
                }
                FilmBox(new Vector3(0,9,100), new Vector3(16,18,8), stoneA);       // keep
                PitObj("Keep roof", FR, PitCone(11,.3f,18,25,4,false,false,4), blue).transform.localPosition = new Vector3(0,0,100);
                for (int i = 0; i < 4; i++) FilmActor("Townsman"+i, i%2==0?"WK_Worker_A_blue":"BRB_Worker_tan", new Vector3(-1.6f+i*1.1f,0,38+i*5), 160+i*20, 1.75f);
                // i/2 is integer division, so guards pair up across the road; e.g. i = 2 stands at
                // x = -5.2, z = 21.6 facing 90 and i = 3 at x = 5.2 facing -90.
                for (int i = 0; i < 8; i++) FilmActor("Guard"+i, i%2==0?"WK_Heavy_Infantry_A_blue":"WK_Spearman_A_blue", new Vector3((i%2==0?-1:1)*(3.6f+i/2*1.6f),0,24-i/2*2.4f), i%2==0?90:-90, 1.95f);
                FilmBox(new Vector3(5.4f,.55f,16), new Vector3(2.2f,1.1f,1.2f), planks);     // the official's table
                FilmActor("Official", "WK_Mage_B_blue", new Vector3(5.4f,0,17.4f), 200, 1.8f);
                p0 = new Vector3(-24,12,-24); l0 = new Vector3(4,10,30); p1 = new Vector3(-3,2.4f,4); l1 = new Vector3(2,7,30);
            } else {                                      // the Shattered Reef
                Material sea2 = new Material(Shader.Find("Standard")){mainTexture=ProceduralArt.Water(new Color(.05f,.20f,.38f),new Color(.6f,.82f,.95f),5)};
                sea2.mainTextureScale=new Vector2(120,120); sea2.SetFloat("_Glossiness",.86f);
                PitObj("River", FR, FilmDisc(500,0,40,0), sea2);
                Material reef = FilmRock(new Color(.4f,.5f,.32f),6,20);            // the reef
                // Two reef banks at z = -40 and 130 frame the water the bridge crosses.
                FilmBox(new Vector3(0,1,-40), new Vector3(400,2.4f,50), reef); FilmBox(new Vector3(0,1,130), new Vector3(400,2.4f,50), reef);
                // Deck spans z from -16 to 106 with its top at y 6.9, the height the party and
                // sentries are placed at.
                FilmBox(new Vector3(0,6.4f,45), new Vector3(7,1,122), stoneA);                  // the bridge
                foreach (float r in new[]{-1f,1f}) FilmBox(new Vector3(r*3.6f,7.4f,45), new Vector3(.5f,1.2f,122), stoneA);
                for (int i = 0; i < 9; i++) {             // piers with torches
                    // Piers every 13.5 units from z = -8 to 100.
                    PitObj("Pier", FR, PitCone(2.6f,2.2f,-1,6,10,false,false,3), stoneA).transform.localPosition = new Vector3(0,0,-8+i*13.5f);
                    // Torches on even piers (0, 2, 4, 6, 8); lights only where i%4 == 0, so six
                    // lights for ten torches.
                    if (i%2==0) foreach (float r in new[]{-1f,1f}) { FilmBox(new Vector3(r*3.6f,9.4f,-8+i*13.5f), new Vector3(.3f,3,.3f), tree);
                        HallFlame(FR, new Vector3(r*3.6f,11,-8+i*13.5f), .7f);
                        if (i%4==0) FilmLight(new Vector3(r*3,11.5f,-8+i*13.5f), new Color(1,.7f,.4f), 14f, 1.6f, true); }
                }
                // gatehouses at both ends of the bridge
                foreach (float z in new[]{-14f,104f}) {
                    foreach (float s in new[]{-1f,1f}) {
                        PitObj("Gatehouse", FR, PitCone(4,3.6f,0,22,10,false,false,5), stoneA).transform.localPosition = new Vector3(s*6.4f,0,z);
                        PitObj("Gatehouse roof", FR, PitCone(4.6f,.2f,22,27,10,false,false,4), thatch).transform.localPosition = new Vector3(s*6.4f,0,z); }
                    FilmBox(new Vector3(0,15,z), new Vector3(9,5,3), stoneA);
                }
                FilmBox(new Vector3(-22,5.2f,-24), new Vector3(22,6,9), stoneA);
                GameObject bkRoof = PitObj("Barracks roof", FR, PitCone(13f,.4f,0,4.6f,4,false,false,4), thatch);
                bkRoof.transform.localPosition = new Vector3(-22,8.2f,-24); bkRoof.transform.localRotation=Quaternion.Euler(0,45,0); bkRoof.transform.localScale = new Vector3(1.25f,1,.55f);
                // Ramp tilted 14.4 degrees from the barracks down to the bridge end.
                FilmBox(new Vector3(0,4.28f,-25), new Vector3(7,.6f,19), stoneA).transform.localRotation=Quaternion.Euler(-14.4f,0,0);
                // Sentries alternate sides at x = ±3, facing inward across the deck.
                for (int i = 0; i < 6; i++) FilmActor("Sentry"+i, i%2==0?"WK_Spearman_B_blue":"WK_Light_Infantry_A_blue", new Vector3(i%2==0?-3:3,6.9f,-6+i*9), i%2==0?90:-90, 1.9f);
                p0 = new Vector3(38,22,26); l0 = new Vector3(0,7,20); p1 = new Vector3(.5f,9.6f,-9.2f); l1 = new Vector3(0,7.5f,40);
            }
            // Id 81 reaches this second block, adds the landing and punts, and then plays its own
            // crossing instead of the shared pan below.
            if (id == 81) {                               // the fen landing and the barge crossing
                FilmBox(new Vector3(0,.9f,8), new Vector3(13f,.2f,7), planks);   // the landing
                foreach (float s in new[]{-6.2f,0,6.2f}) foreach (float z in new[]{4.8f,11.2f}) FilmBox(new Vector3(s,.45f,z), new Vector3(.26f,.9f,.26f), tree);    // short stubs on the water
                foreach (float ex in new[]{-6.2f,6.2f}) foreach (float ez in new[]{4.8f,11.2f}) { FilmBox(new Vector3(ex,2.1f,ez), new Vector3(.16f,2.2f,.16f), tree);
                    FilmBox(new Vector3(ex,3.1f,ez), new Vector3(.34f,.3f,.34f), tree);
                    HallFlame(FR, new Vector3(ex,3.35f,ez), .45f);
                    FilmLight(new Vector3(ex*.9f,3.2f,ez), new Color(1,.72f,.4f), 10, 1.5f, true); }
                // Tilted 16 degrees over a half-length of 3.1, the ramp rises about 0.85 each way
                // from y 1.86, linking the landing top near 1.0 with the shore walk at 2.72.
                FilmBox(new Vector3(0,1.86f,14.4f), new Vector3(2.4f,.14f,6.2f), planks).transform.localRotation=Quaternion.Euler(-16,0,0);   // the ramp
                FilmBox(new Vector3(0,2.72f,17.8f), new Vector3(34f,.14f,1.5f), planks);                         // shore walk
                for (int i = 0; i < 8; i++) FilmBox(new Vector3(-15.5f+i*4.4f,1.35f,17.8f),new Vector3(.22f,2.7f,.22f), tree);
                for (int i = 0; i < 3; i++) {            // three punts
                    Transform b = new GameObject("Punt").transform; b.SetParent(FR,false);
                    // Three fixed poses chosen by i: punt 0 at (-8.6, 7), punt 1 at (8.8, 6), punt
                    // 2 at (10.6, 10) turned 70 degrees.
                    b.localPosition = new Vector3(i==1?8.8f:(i==0?-8.6f:10.6f), 0, i==1?6:(i==0?7:10)); b.localRotation=Quaternion.Euler(0,i==1?-14:(i==0?8:70),0);
                    FilmBox(new Vector3(0,.25f,0),new Vector3(1.3f,.4f,4.4f),tree,b);
                    FilmBox(new Vector3(0,.47f,0),new Vector3(1.1f,.05f,4.1f),planks,b);
                    b.gameObject.AddComponent<FerryBob>().baseY=0; }
                // the barge · an open hull the party stands on, with a lantern on a pole
                Transform barge = new GameObject("Barge").transform; barge.SetParent(FR,false);
                FilmBox(new Vector3(0,.55f,0),    new Vector3(4.6f,.9f,7.4f), tree, barge);   // the hull
                FilmBox(new Vector3(0,.99f,0),    new Vector3(4.4f,.04f,7.2f), planks, barge);// the floor
                foreach (float s in new[]{-1f,1f}) FilmBox(new Vector3(s*2.25f,1.15f,0),    new Vector3(.12f,.30f,7.4f), tree, barge);   // the sides
                FilmBox(new Vector3(0,1.15f,-3.65f), new Vector3(4.6f,.30f,.12f),           tree,   barge);   // the stern rail
                FilmBox(new Vector3(1.9f,1.8f,3.3f), new Vector3(.1f,1.6f,.1f), tree,   barge);    // the lantern pole
                FilmPrim(PrimitiveType.Sphere, new Vector3(1.9f,2.7f,3.3f), new Vector3(.2f,.28f,.2f), FilmGlow(new Color(1,.6f,.25f),1.1f), barge);
                // Created at the origin and then reparented to the barge with local coordinates,
                // so the light travels with the hull.
                Light crewLamp = FilmLight(new Vector3(0,0,0), new Color(1,.72f,.4f), 9, 1.8f, true);
                crewLamp.transform.SetParent(barge, false); crewLamp.transform.localPosition = new Vector3(1.6f,2.8f,3f);
                // the boatman's pole, swung about its rest angle as the barge moves
                Quaternion poleRest = Quaternion.FromToRotation(Vector3.up, new Vector3(.95f,3.7f,.7f).normalized);
                GameObject pole = FilmPrim(PrimitiveType.Cylinder, new Vector3(-2.55f,.6f,-3.1f), new Vector3(.07f,2f,.07f), planks, barge);
                pole.transform.localRotation = poleRest;
                // Starts at z = -32.7, which is z0 - 2.7, the same offset from the barge that the
                // crossing keeps.
                FilmActor("Boatman", "BRB_Worker_brown", new Vector3(-1.75f,1,-32.7f), -35, 1.75f);
                // The figure is looked up by name in hallCast; it can stay null, so the crossing
                // checks it before moving it.
                GameObject boatman; hallCast.TryGetValue("Boatman",out boatman);
                string[] q = {"BRB_Worker_green","BRB_Worker_tan","BRB_Worker_brown","BRB_Worker_white","BRB_Worker_green"};
                FilmActor("Quag0", q[0], new Vector3(-5.2f,1,9.8f), 140, 1.72f);
                FilmActor("Quag1", q[1], new Vector3(5.4f,1,10.2f), 215, 1.78f);
                FilmActor("Quag2", q[2], new Vector3(-7f,2.79f,17.8f), 160, 1.7f);
                FilmActor("Quag3", q[3], new Vector3(8.5f,2.79f,17.8f), 200, 1.75f);
                // With three armed spots this picks q[4], q[0] and q[1], with facings 155, 180 and
                // 205.
                for (int i = 0; i < armed.Count && i < 3; i++) FilmActor("QuagW"+i, q[(i+4)%q.Length], armed[i], 180+((i-1)*25), 1.72f);
                float z0 = -30f, z1 = 0.6f;
                barge.localPosition = new Vector3(0,0,z0);
                // Crew stand at y 1, on the barge floor, 0.9 ahead of the barge centre.
                List<GameObject> crew = FilmParty(new Vector3(0,1,z0+0.9f), 0, .62f);
                List<Vector3> cfrom = FilmSpots(crew);
                FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", .10f, .7f, true);                   // the wind
                FilmNote(ArrivalLine(id));
                FilmCam(new Vector3(-15,7.5f,-36), new Vector3(0,2,-24), 56);
                // The barge eases from z = -30 to 0.6 over 9 seconds, and the crew are walked by
                // the same 30.6 so they ride on it.
                yield return FilmRun(9, k => { float a = Ease(k);
                    float z = Mathf.Lerp(z0, z1, a);
                    // The bob uses unscaled time, so it keeps moving even when time scale is
                    // changed.
                    barge.localPosition = new Vector3(0, Mathf.Sin(Time.unscaledTime*1.3f)*.02f, z);
                    FilmWalk(crew, cfrom, new Vector3(0,0,z1-z0), a);
                    if (boatman != null) boatman.transform.localPosition = new Vector3(-1.75f,1,z-2.7f);
                    // The swing is applied on top of poleRest, rocking the pole ±7 degrees about
                    // its leaning rest pose.
                    pole.transform.localRotation = Quaternion.Euler(Mathf.Sin(k*22f)*7, 0, 0) * poleRest;
                    filmPos = Vector3.Lerp(new Vector3(-15,7.5f,-36), new Vector3(-9.5f,3.2f,-7), a);
                    // Clamp01(k·1.4 - 0.4) stays 0 until k ≈ 0.29 and reaches 1 at k = 1, so the
                    // look holds on the barge before turning to shore.
                    filmLook = Vector3.Lerp(new Vector3(0,2,z+2), new Vector3(2,3,22), Ease(Mathf.Clamp01(k*1.4f-.4f)));
                    // Presses before k = 0.25 are ignored; a later press clears filmNext and sets
                    // filmSkipAll.
                    if (filmNext && k > .25f) { filmNext = false; filmSkipAll = true; } });
                Sfx.Play("step_wood", .6f, .7f);             // the gangplank
                List<Vector3> cfrom2 = FilmSpots(crew);      // they step ashore and walk the gap
                FilmCam(new Vector3(8.5f,2.3f,1.5f), new Vector3(0,2,7), 54);
                yield return FilmRun(7, k => { float a = Ease(k);
                    // The walk finishes in the first two thirds of the run (k·1.5 clamped), moving
                    // each member 7.6 along z.
                    FilmWalk(crew, cfrom2, new Vector3(0,0,7.6f), Mathf.Clamp01(k*1.5f), true);
                    // Runs after FilmWalk so it scales the position that call just set, fanning
                    // the crew out to at most 1.75 times their x.
                    for (int i = 0; i < crew.Count; i++) if (crew[i] != null) { Vector3 p = crew[i].transform.localPosition; p.x *= 1+0.75f*Ease(Mathf.Clamp01(k*1.5f)); crew[i].transform.localPosition = p; }
                    filmPos = Vector3.Lerp(new Vector3(8.5f,2.3f,1.5f), new Vector3(1.2f,4.6f,-2.6f), a);
                    filmLook = Vector3.Lerp(new Vector3(0,2,7), new Vector3(0,3.6f,34), a); });
                yield return FilmRun(3, k => {                // we stand
                    filmPos = Vector3.Lerp(new Vector3(1.2f,4.6f,-2.6f), new Vector3(.6f,5.4f,-4.2f), Ease(k)); });
                FilmEnd(); yield break;
            }
            // Party spot per set: on the wharf for 87, on the bridge deck at y 6.9 for the reef,
            // in front of the gate for 90; id 77 is packed at 0.8 spacing instead of 0.9.
            List<GameObject> heroes = FilmParty(id==87?new Vector3(4,1.3f,30):id==81?new Vector3(-4,2.8f,10):id==90?new Vector3(0,0,8):new Vector3(0,6.9f,-5), 0, id==77?.8f:.9f);
            List<Vector3> afrom = FilmSpots(heroes);
            FilmSound("WIND_Storm_Blowing_Howling_03_loop_mono", .10f, .7f, true);                      // wind
            FilmNote(ArrivalLine(id));
            FilmCam(p0, l0, 58);
            yield return FilmRun(9, k => { float a = Ease(k);
                filmPos = Vector3.Lerp(p0, p1, a);
                filmLook = Vector3.Lerp(l0, l1, a);
                // Only id 77 walks the party during the pan, 13 units along z.
                if (id == 77) FilmWalk(heroes, afrom, new Vector3(0,0,13f), a, true);  // climb the causeway together
                if (filmNext && k > .25f) { filmNext = false; filmSkipAll = true; } });
            // Skipped when the pan was cut short, so a skip goes straight to the final wait.
            if (drawHinge != null && !filmSkipAll) {
                FilmSound("FRICTION_Stone_Slide_Rumble_03_mono", .7f, .8f, false);     // the chains, once, then the wood
                // Captures where the pan left the camera so the next move has no jump.
                Vector3 lookA = filmLook, posA = filmPos;
                yield return FilmRun(4.2f, k => {             // gravity winches
                    // k squared starts slow and speeds up, like a falling weight.
                    float a = k*k;
                    // Euler x of -90 swings the bridge's up axis to -z, so it falls over the moat
                    // toward the camera, its 7.8 length reaching about z = 20.3.
                    drawHinge.localRotation = Quaternion.Euler(-90f*a, 0, 0);
                    // Clamp01(k·2) makes the look arrive at the gate by mid-drop, while the
                    // position eases over the whole 4.2 seconds.
                    filmLook = Vector3.Lerp(lookA, new Vector3(0,4,30), Ease(Mathf.Clamp01(k*2f)));
                    filmPos = Vector3.Lerp(posA, new Vector3(-1.2f,2.6f,5), Ease(k)); });
                // filmShake is set as the bridge lands, with the wood step played at once.
                filmShake = .07f; Sfx.Play("step_wood", 1f, .45f);   // it lands · that is the Open moment
                FilmSound("DESTRUCTION_Rocks_01_mono", .5f, 1.2f, false);
                // Settling push-in starting exactly where the drop left the camera.
                yield return FilmRun(3, k => { filmPos = Vector3.Lerp(new Vector3(-1.2f,2.6f,5), new Vector3(-.6f,3.1f,6.3f), Ease(k)); });
            }
            // Short hold before FilmEnd, reached both with and without the drawbridge.
            yield return FilmWait(1.5f);
            FilmEnd();
        }
    }
}
