/*
 * Draws the home camp, lane units, portraits and the companion, kennel and summon panels, and
 * builds procedural scenery, road and terrain art for the map. Road and TerrainOverlay compute
 * every pixel from value noise (Noise over Hash) and mirror-tiled ground fields (Mirror), then
 * hand the pixel arrays to canvas.Art.Composite under a string key. SceneryFor builds a zone's
 * list once and stores it in sceneryByZone, so later calls for that zone return the stored list
 * whatever seed or road width they pass. World-space drawing goes through WorldToScreen and scales
 * by camera.Zoom. The panels read the shared company state and issue actions through Command when
 * a Btn returns true.
 */
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;
using Xna = Microsoft.Xna.Framework;

internal sealed partial class MarchGame : Xna.Game
{
    private void DrawHomeCamp()
    {
        var state = company;
        // Depot and training yard always come first, so they take the first two slots; owned
        // facilities follow in the order of GameContent.Facilities keys.
        var buildings = new List<string> { "depot", "training-yard" };
        // With no company, only the two default buildings are drawn.
        if (state is not null) buildings.AddRange(GameContent.Facilities.Keys.Where(state.Facilities.Contains));
        // There are eight slots, and the loop stops at the shorter of the two lists, so any
        // building past the eighth is not drawn.
        var campSlots = new (float X, float Y)[] { (420, 872f), (580, 884), (745, 868), (905, 882), (1065, 870), (270, 886f), (1225, 880f), (110, 872f) };
        CampProp("props/campfire.png", new Xna.Vector2(500, 792f), 24);
        CampProp("props/bedroll.png", new Xna.Vector2(470, 800f), 14);
        CampProp("props/bedroll.png", new Xna.Vector2(536, 804f), 14);
        // The banner stands 6 units above the road's upper edge: road centre minus the half height
        // for this zone's road width. Without a company, zone 0 is used.
        CampProp("props/company-banner.png", new Xna.Vector2(372, RoadCenterY - RoadHalfHeight(GameContent.GenerateZone(state?.Zone ?? 0, 73421).RoadWidth) - 6f), 58);
        for (var index = 0; index < buildings.Count && index < campSlots.Length; index++)
        {
            var id = buildings[index];
            // Heights are per building id, and any other id falls back to BuildingHeight.
            var height = id switch { "food-plot" => 56, "recovery-tent" => 74, "iron-worksite" or "timber-worksite" => 84, _ => BuildingHeight };
            var world = new Xna.Vector2(campSlots[index].X, campSlots[index].Y);
            var p = WorldToScreen(world);
            // The shadow is drawn before the sprite so the sprite covers it. It is shifted 6 right
            // and 2 up and is 1.3 times as wide as the building is tall, all scaled by zoom.
            canvas.Shadow(p + new Xna.Vector2(6, -2) * camera.Zoom, height * 1.3f * camera.Zoom, height * 0.22f * camera.Zoom, 0.35f);
            // If the art is missing, the shadow still shows but no sprite is drawn.
            if (ArtSprite($"buildings/{id}.png", height) is { } art) canvas.Sprite(art, p, camera.Zoom);
        }
        // Crate and barrel come after the buildings, so they paint over them.
        CampProp("props/crate.png", new Xna.Vector2(478, 880f), 18);
        CampProp("props/barrel.png", new Xna.Vector2(368, 878f), 18);
    }

    private void CampProp(string path, Xna.Vector2 world, int height)
    {
        var p = WorldToScreen(world);
        // Prop shadows sit directly under the foot and are narrower than building shadows (0.8
        // rather than 1.3 times the height).
        canvas.Shadow(p, height * 0.8f * camera.Zoom, height * 0.22f * camera.Zoom, 0.3f);
        if (ArtSprite(path, height) is { } art) canvas.Sprite(art, p, camera.Zoom);
    }

        // Scenery exists only outside the fortified lane.
    private List<Scenery> SceneryFor(int zoneIndex, int seed, int roadWidth)
    {
        // On a cache hit, seed and roadWidth are ignored.
        if (sceneryByZone.TryGetValue(zoneIndex, out var cached)) return cached;
        SceneryBuffer buffer;
        // A fixed generator derived from the seed makes the same seed give the same layout each
        // time it is built.
        buffer.random = new Random(seed ^ 24301);
        buffer.list = new List<Scenery>();
        // Nothing may overlap the lane or the band around it, not merely the
        // dirt centre line.
        buffer.clear = RoadHalfHeight(roadWidth) + 46;
        // The buffer is passed by ref to PlaceScenery and IsBlockedPoint, so they see this
        // clearance and ash boundary.
        buffer.AshStart = AshStart(zoneIndex);
        // Clustered, denser copse canopies keep forest zones looking like forest
        // rather than scattered shrubs.
        for (var cluster = 0; cluster < 34; cluster++)
        {
            var centre = new Xna.Vector2(WorldLeft + (float)buffer.random.NextDouble() * WorldWidth, WorldTop + (float)buffer.random.NextDouble() * WorldHeight);
            // Next(7) yields 0 to 6, so each copse has 3 to 9 members.
            var members = 3 + buffer.random.Next(7);
            for (var member = 0; member < members; member++)
            {
                // Members land within ±90 horizontally and ±55 vertically of the centre, so copses
                // are wider than tall.
                var offset = new Xna.Vector2((float)(buffer.random.NextDouble() * 2 - 1) * 90, (float)(buffer.random.NextDouble() * 2 - 1) * 55);
                PlaceScenery(centre + offset, ref buffer);
            }
        }
        // These are 70 lone scattered attempts, each going through PlaceScenery like a copse
        // member.
        for (var attempts = 0; attempts < 70; attempts++)
            PlaceScenery(new Xna.Vector2(WorldLeft + (float)buffer.random.NextDouble() * WorldWidth, WorldTop + (float)buffer.random.NextDouble() * WorldHeight), ref buffer);
        for (var attempts = 0; attempts < 40; attempts++)
        {
            var x = WorldLeft + (float)buffer.random.NextDouble() * WorldWidth;
            var side = buffer.random.Next(2) == 0 ? -1 : 1;
            // Edge pieces sit just outside the cleared band, 4 to 34 units beyond it. With clear
            // 86, that is 90 to 120 units above or below centre.
            var position = new Xna.Vector2(x, RoadCenterY + side * (buffer.clear + 4 + (float)buffer.random.NextDouble() * 30));
            // The draws for x, side and distance are already spent when a blocked point is
            // skipped.
            if (IsBlockedPoint(position, ref buffer)) continue;
            // About one in three is a boulder, and sizes 18 and 22 are equally likely.
            buffer.list.Add(new Scenery(buffer.random.Next(3) == 0 ? "foliage/boulder.png" : "foliage/shrub.png", position, buffer.random.Next(2) == 0 ? 18 : 22));
        }
        // Sorting puts the list in ascending foot Y, from the top of the world downward.
        buffer.list.Sort((a, b) => a.Foot.Y.CompareTo(b.Foot.Y));
        sceneryByZone[zoneIndex] = buffer.list;
        return buffer.list;
    }

    // The road is a dirt lane that turns to gravel towards its ragged edges,
    // with a faint worn tread and a darker driven edge.
    private Microsoft.Xna.Framework.Graphics.Texture2D Road(int roadWidth) => canvas.Art.Composite($"road:{roadWidth}", () =>
    {
        var art = canvas.Art;
        var dirt = art.ReadField("ground/dirt.png", FieldTile);
        var gravel = art.ReadField("ground/gravel.png", FieldTile);
        var half = RoadHalfHeight(roadWidth);
        var fade = 32;
        // The texture spans the road plus a 32-unit fade band on each side. A half height of 40
        // gives 144 rows.
        var height = (half + fade) * 2;
        var pixels = new Xna.Color[WorldWidth * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < WorldWidth; x++)
            {
                var worldX = WorldLeft + x;
                // Row 0 maps to world Y = RoadCenterY - half - fade.
                var worldY = RoadCenterY - half - fade + y;
                var distance = Math.Abs(worldY - RoadCenterY);
                var wear = Noise(worldX / 38f, worldY / 38f, 11);
                // The edge wobbles around the half height: coarse noise moves it by up to ±8 and
                // fine noise by up to ±2.5.
                var edge = half + (wear - 0.5f) * 16 + (Noise(worldX / 9f, worldY / 9f, 12) - 0.5f) * 5;
                // Coverage rises from 0 to 1 over 7 units inside the edge. Pixels beyond the edge
                // are skipped and keep the default transparent colour.
                var coverage = Math.Clamp((edge - distance) / 7, 0f, 1f);
                if (coverage <= 0) continue;
                var source = Mirror(dirt, worldX, worldY);
                // Tonal only grows within 16 units of the edge. Gravel starts blending in above
                // 0.35 and is full at 0.85.
                var tonal = Math.Clamp((distance - (edge - 16)) / 16, 0f, 1f) * Noise(worldX / 14f, worldY / 14f, 13);
                if (tonal > 0.35f)
                    source = Xna.Color.Lerp(source, Mirror(gravel, worldX, worldY), Math.Min(1, (tonal - 0.35f) * 2));
                // The worn tread lines run 0.42 of the half height from the centre on both sides.
                var tread = Math.Abs(distance - half * 0.42f);
                // Within 5 units of a tread line, brightness drops by up to 12% times noise times
                // 1.6, so by up to about 19%.
                var brightness = 1 - (tread < 5 ? 0.12f * (1 - tread / 5) * (Noise(worldX / 30f, 0, 14) * 1.6f) : 0)
                    - 0.10f * Math.Clamp((distance - (edge - 10)) / 10, 0f, 1f);
                // RGB is multiplied by coverage as well as alpha, so the colours are
                // premultiplied.
                pixels[y * WorldWidth + x] = new Xna.Color((int)(source.R * brightness * coverage), (int)(source.G * brightness * coverage), (int)(source.B * brightness * coverage), (int)(255 * coverage));
            }
        return (WorldWidth, height, pixels);
    });

    private Microsoft.Xna.Framework.Graphics.Texture2D TerrainOverlay(int zoneIndex, int seed) => canvas.Art.Composite($"terrain:{zoneIndex}", () =>
    {
        var art = canvas.Art;
        var dirt = art.ReadField("ground/dirt.png", 256);
        var ash = art.ReadField("ground/ash.png", 256);
        // Each texture pixel samples every second world unit, so 1440 by 790 pixels cover 2880 by
        // 1580 world units from WorldLeft and WorldTop.
        var width = 1440;
        var height = 790;
        var start = AshStart(zoneIndex);
        var pixels = new Xna.Color[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var worldX = WorldLeft + x * 2;
                var worldY = WorldTop + y * 2;
                var pathNoise = Noise(worldX / 170f, worldY / 170f, seed) * 0.75f + Noise(worldX / 40f, worldY / 40f, seed + 1) * 0.25f;
                // Paths appear where pathNoise passes 0.66, reach full strength at 0.71 and are
                // capped at 0.8 alpha.
                var path = Math.Clamp((pathNoise - 0.66f) / 0.05f, 0f, 1f) * 0.8f;
                // Ash ramps over 420 units past the start. With neutral noise 0.5, 210 units past
                // the start gives 0.5 × 1.5 - 0.1 = 0.65. Noise of up to ±0.45 lets ash show
                // slightly west of the start and gaps appear east of it.
                var ashDistance = Math.Clamp((worldX - start) / 420f, 0, 1) * 1.5f - 0.1f + (Noise(worldX / 90f, worldY / 90f, seed + 2) - 0.5f) * 0.9f;
                var ashCoverage = Math.Clamp(ashDistance, 0f, 1f);
                var color = Xna.Color.Transparent;
                var alpha = 0f;
                if (path > 0)
                {
                    // The fields are sampled by texture pixel, not world position.
                    color = Mirror(dirt, x, y);
                    alpha = path;
                }
                if (ashCoverage > 0)
                {
                    // Ash is blended over a path by its coverage, or replaces the colour where
                    // there is no path.
                    color = alpha > 0 ? Xna.Color.Lerp(color, Mirror(ash, x, y), ashCoverage) : Mirror(ash, x, y);
                    alpha = Math.Max(alpha, ashCoverage);
                }
                if (alpha > 0)
                    pixels[y * width + x] = new Xna.Color((int)(color.R * alpha), (int)(color.G * alpha), (int)(color.B * alpha), (int)(255 * alpha));
            }
        return (width, height, pixels);
    });

        // Mirrored tiling removes visible repeat lines from one-cell PNG fields.
    private static Xna.Color Mirror(Xna.Color[] field, int x, int y)
    {
        // The field is treated as square, with its side taken from the square root of its length.
        var size = (int)Math.Sqrt(field.Length);
        // Floor keeps negative coordinates correct: with size 256, x = -1 gives cell -1 and inner
        // 255, which the odd-cell flip turns into 0.
        var cellX = (int)Math.Floor((double)x / size);
        var cellY = (int)Math.Floor((double)y / size);
        var innerX = x - cellX * size;
        var innerY = y - cellY * size;
        // Odd cells are flipped, so neighbouring cells meet at matching edge pixels.
        if ((cellX & 1) != 0) innerX = size - 1 - innerX;
        if ((cellY & 1) != 0) innerY = size - 1 - innerY;
        return field[innerY * size + innerX];
    }

        private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // In the unchecked block, products overflow by wrapping. Each input is mixed by its
            // own large constant.
            var h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >>> 13)) * 1274126177;
            // The unsigned 32-bit value divided by 2^32 gives a result in [0, 1).
            return (uint)(h ^ (h >>> 16)) / 4294967296f;
        }
    }

    private static float Noise(float x, float y, int seed)
    {
        var ix = (int)MathF.Floor(x); var iy = (int)MathF.Floor(y);
        var tx = x - ix; var ty = y - iy;
        // The smoothstep 3t² - 2t³ flattens the blend near lattice points, so the noise has no
        // visible creases.
        tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
        var a = Hash(ix, iy, seed); var b = Hash(ix + 1, iy, seed); var c = Hash(ix, iy + 1, seed); var d = Hash(ix + 1, iy + 1, seed);
        // This is bilinear interpolation of the four corner hashes, so at integer coordinates it
        // returns Hash exactly and stays within [0, 1).
        return a + (b - a) * tx + (c - a) * ty + (a - b - c + d) * tx * ty;
    }

    /// <summary>
    /// Only the "Person" kind uses the troops folder; every other kind, summons included, looks in
    /// companions.
    /// </summary>
    private static string TroopArt(TroopState t) => t.Kind == "Person" ? $"troops/{t.JobId}.png" : $"companions/{t.JobId}.png";

    // One soft ground shadow, then the supplied true-side sprite centred on its
    // foot. Facing is a horizontal mirror, never a 45-degree frame.
    private bool UnitSprite(string path, Xna.Vector2 foot, int height, bool faceRight = false, Xna.Color? tint = null)
    {
        // The shadow is drawn even when the art is missing. The false result lets the caller draw
        // a fallback.
        canvas.Shadow(foot + new Xna.Vector2(2, -1) * camera.Zoom, height * .62f * camera.Zoom, height * .2f * camera.Zoom, .5f);
        var art = ArtSprite(path, height);
        if (art is null) return false;
        canvas.Sprite(art, foot, camera.Zoom, tint, faceRight);
        return true;
    }

    private void Portrait(TroopState t)
    {
        // The portrait uses a fixed screen position at scale 1, not the camera. Dead troops are
        // tinted gray at 60%.
        var foot = new Xna.Vector2(940, 384);
        canvas.Shadow(foot, 90, 18, .5f);
        if (ArtSprite(TroopArt(t), 140) is { } art)
            canvas.Sprite(art, foot, 1, t.Alive ? null : Xna.Color.Gray * .6f, faceRight: true);
    }

        private void GearIcon(string templateId, int x, int foot, int height)
    {
        // Missing equipment art draws nothing.
        if (ArtSprite($"equipment/{templateId}.png", height) is { } art)
            canvas.Sprite(art, new Xna.Vector2(x, foot));
    }

    private void HealthPip(Xna.Vector2 foot, double fraction, int width = 24)
    {
        // The bar is centred on the foot and starts 3 pixels below it, inside a 1-pixel dark
        // frame.
        var x = (int)(foot.X - width / 2); var y = (int)foot.Y + 3;
        canvas.Fill(x - 1, y - 1, width + 2, 5, new(11, 12, 14, 220));
        canvas.Fill(x, y, width, 3, new(112, 65, 60));
        // The fraction is clamped to 0..1. With width 24 and fraction 0.5, 12 green pixels cover
        // the red track.
        canvas.Fill(x, y, (int)(width * Math.Clamp(fraction, 0, 1)), 3, new(108, 149, 128));
    }

    private void Brackets(int x, int y, int w, int h, Xna.Color color, int arm = 6)
    {
        // Two 1-pixel strokes of length arm per corner outline only the corners of the box.
        canvas.Fill(x, y, arm, 1, color); canvas.Fill(x, y, 1, arm, color);
        canvas.Fill(x + w - arm, y, arm, 1, color); canvas.Fill(x + w - 1, y, 1, arm, color);
        canvas.Fill(x, y + h - 1, arm, 1, color); canvas.Fill(x, y + h - arm, 1, arm, color);
        canvas.Fill(x + w - arm, y + h - 1, arm, 1, color); canvas.Fill(x + w - 1, y + h - arm, 1, arm, color);
    }

    private void MapText(string text, int x, int y, Xna.Color color, int scale = 1) => canvas.Text(text, x, y, color, scale, int.MaxValue, interactive: true);

    private void LaneUnit(TroopState t, Xna.Vector2 foot)
    {
        // Persons are drawn by Soldier. Heights are 30 for the war boar, 40 for summons and 26 for
        // other companions.
        if (t.Kind == "Person") { Soldier(t, foot); return; }
        var boar = t.JobId == "war-boar";
        var summon = t.Kind == "Summon";
        var height = boar ? 30 : summon ? 40 : 26;
        if (!UnitSprite(TroopArt(t), foot, height, faceRight: true, tint: summon ? new Xna.Color(220, 214, 255) * .9f : null))
        {
            // The fallback is a 16 by 14 block above the foot, lavender for summons and brown
            // otherwise.
            var x = (int)foot.X - 8; var y = (int)foot.Y - 18;
            canvas.Fill(x, y, 16, 14, summon ? new Xna.Color(150, 140, 205) : new Xna.Color(158, 128, 92));
        }
        // Summons never get brackets. The bracket height scales with zoom, but its width stays 28.
        if (!summon && CompanionSystem.Blocks(t)) Brackets((int)foot.X - 14, (int)(foot.Y - height * camera.Zoom) - 3, 28, (int)(height * camera.Zoom) + 6, Gold, 4);
    }

    private void DrawUnitPersonnel(TroopState t)
    {
        // The null-forgiving operator means this panel expects company to be set.
        var state = company!;
        Portrait(t);
        canvas.Text(t.Name, 353, 232, Ink, 3);
        if (t.Kind == "Summon")
        {
            // A missing definition leaves null, which interpolates as an empty disclosure line.
            CompanionContent.Summons.TryGetValue(t.JobId, out var summonDefinition);
            var caster = state.Troops.FirstOrDefault(x => x.Id == t.CasterId);
            canvas.Text($"TEMPORARY SUMMON / {CompanionSystem.Status(t, ticks)}", 353, 273, Gold, 2);
            canvas.Text($"HEALTH {t.Health:0}/{t.MaxHealth:0}  CASTER {caster?.Name ?? "UNKNOWN"}  CREDIT GOES TO THE CASTER", 353, 307, Muted, width: 100);
            canvas.Text($"{summonDefinition?.Disclosure}".ToUpperInvariant(), 353, 333, Gold, width: 100);
            canvas.Text("SUMMONS USE A VACANT NON-CHOSEN CELL, NEVER EXCEED SEVEN PER SQUAD,\nNEVER HOLD THE ROAD AND CANNOT BE DEPLOYED BY HAND.", 353, 365, Muted);
            return;
        }
        CompanionContent.Creatures.TryGetValue(t.JobId, out var species);
        var handler = state.Troops.FirstOrDefault(x => x.Id == t.HandlerId);
        canvas.Text($"COMPANION / {CompanionSystem.Status(t, ticks)}", 353, 273, Gold, 2);
        // NONE shows only for an unbonded companion with no handler id. LOST shows when a handler
        // is expected but not found among the troops.
        canvas.Text($"HEALTH {t.Health:0}/{t.MaxHealth:0}  OWN EXPERIENCE {t.Experience:0.0}  HANDLER {(!t.Bonded && t.HandlerId is null ? "NONE" : handler?.Name ?? "LOST")}", 353, 307, Muted, width: 100);
        canvas.Text($"{species?.Description}".ToUpperInvariant(), 353, 333, Muted, width: 100);
        canvas.Text($"FOOD {CompanionSystem.FoodPerHour(state, t, ticks):0.##}/H, NO WAGES. NO HUMAN GEAR SLOTS. NEVER DESERTS. DIES PERMANENTLY.", 353, 355, Muted, width: 100);
        canvas.Text(CompanionSystem.Blocks(t) ? "HOLDS THE ROAD" : "DOES NOT HOLD THE ROAD: ENEMIES WALK PAST UNLESS A BLOCKER STANDS", 353, 381, CompanionSystem.Blocks(t) ? Green : Gold, width: 100);
        // Dead companions show the information but no actions.
        if (!t.Alive) return;
        // A bond needs an idle compatible handler.
        if (t.HandlerId is null && t.Assignment == "idle")
        {
            canvas.Text("BOND WITH AN IDLE OFF-LANE HANDLER (5 FOOD, 4 MINUTES WITH KENNEL LORE)", 353, 415, Gold);
            var handlerY = 445;
            // At most four living beast bonders are listed. Each button is enabled only for a
            // handler who is off the lane, idle and without a companion.
            foreach (var candidate in state.Troops.Where(x => x.Alive && CompanionSystem.IsBeastBonder(x)).Take(4))
            {
                var eligible = candidate.Cell < 0 && candidate.Assignment == "idle" && CompanionSystem.CompanionOf(state, candidate) is null;
                if (Btn($"BOND WITH {candidate.Name}", 353, handlerY, 315, eligible)) Command("bond-companion", candidate.Id, t.Id);
                handlerY += 46;
            }
            // handlerY stays at 445 only when no candidates were listed.
            if (handlerY == 445) canvas.Text("TRAIN A MILITARY RECRUIT AS A HANDLER FIRST.", 353, handlerY, Muted);
        }
        else if (species is not null && species.CanHold && t.Bonded && !t.HoldingTrained)
        {
            // Both the animal and a living handler must be idle and off the lane before the button
            // is enabled.
            var pair = t.Assignment == "idle" && t.Cell < 0 && handler is not null && handler.Alive && handler.Assignment == "idle" && handler.Cell < 0;
            if (Btn($"HOLDING TRAINING {species.HoldingTrainingGold:0} GOLD", 353, 415, 315, pair)) Command("train-companion", t.Id, null);
            canvas.Text("HANDLER AND ANIMAL MUST BE IDLE AT HOME; TEN MINUTES BEFORE KENNEL LORE.", 353, 460, Muted);
        }
        if (t.Bonded) canvas.Text("DEPLOY: SELECT THIS COMPANION, THEN A CELL ON THE DEFENSE TAB. IT USES ITS OWN SQUAD SLOT.", 353, 490, Muted, width: 100);
    }

    private void DrawKennel(TroopState handler)
    {
        var state = company!;
        canvas.Text("NATIONAL KENNEL: UNTRAINED ANIMALS, PAID FROM HOME GOLD, DELIVERED TO THE DEPOT", 353, 410, Gold, width: 100);
        var y = 436;
        foreach (var species in CompanionContent.Creatures.Values)
        {
            // The count comes from the kennel state at the current tick.
            var available = CompanionSystem.Available(state.Kennel, species.Id, ticks);
            // Buying is enabled while stock remains and the company is not defeated.
            if (Btn($"BUY {species.Name} {species.Price:0} GOLD", 353, y, 315, available > 0 && state.Phase != "Defeated")) Command("buy-companion", null, species.Id);
            canvas.Text($"{available}/{species.MaxStock} ALLOTTED  {species.FoodPerHour:0.##} FOOD/H  {(species.CanHold ? "CAN TRAIN TO HOLD" : "NEVER HOLDS")}", 680, y + 12, Muted, width: 48);
            y += 46;
        }
        // This looks up the companion bonded to this handler; null means none.
        var companion = CompanionSystem.CompanionOf(state, handler);
        canvas.Text(companion is null ? "NO COMPANION: SELECT A DELIVERED ANIMAL IN THE ROSTER TO BOND IT."
            : $"BOND: {companion.Name} / {CompanionSystem.Status(companion, ticks)} / EXP {companion.Experience:0.0}", 353, y + 8, companion is null ? Muted : Green, width: 100);
        canvas.Text("BOND COMMAND ADDS UP TO HALF A COMPANION HIT; ONLY THAT BONUS CREDITS THE HANDLER.", 353, y + 30, Muted, width: 100);
    }

    private void DrawSummonDisclosures()
    {
        canvas.Text("SUMMONS (DISCLOSED BEFORE USE)", 353, 410, Gold);
        var y = 436;
        foreach (var summon in CompanionContent.Summons.Values)
        {
            var ability = AbilityContent.Abilities[summon.AbilityId];
            // Integer division by 10 turns ticks into whole seconds, so 45 ticks shows as 4S.
            canvas.Text($"{ability.Name.ToUpperInvariant()}: {summon.Name.ToUpperInvariant()} {summon.DurationTicks / 10}S, {ability.Cost:0} MANA", 353, y, Ink, width: 100);
            canvas.Text(summon.Disclosure.ToUpperInvariant(), 353, y + 20, Muted, width: 100);
            y += 52;
        }
        canvas.Text("SUMMONS NEED A VACANT NON-CHOSEN CELL IN THE CASTER'S SQUAD AND NEVER HOLD THE ROAD.", 353, y + 4, Muted, width: 100);
    }
}
