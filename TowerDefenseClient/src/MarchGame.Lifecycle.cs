/*
 * Runs the client's lifecycle: start-up options, the sign-in screen, polling the server, and a few
 * of the game's panels. The constructor reads command-line options and builds the HTTP client.
 * Initialize resumes a saved session, and Update and Draw then run every frame. Network work lives
 * in one Task held in network; Poll and FoundCompany run off the game thread and write only to the
 * received fields and flags, which Receive copies into the live state on the game thread once the
 * task has completed. Command queues a single pending order, which the next Poll posts before it
 * fetches the company and the world.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TowerDefense.Content;
using TowerDefense.Domain;
using TowerDefense.Engine;

internal sealed partial class MarchGame : Game
{
    /// <summary>
    /// This address is used unless a --server option is given.
    /// </summary>
    private const string DefaultServer = "http://127.0.0.1:5080/";
    /// <summary>
    /// A --tab option, upper-cased, is honoured only if it matches one of these names exactly.
    /// </summary>
    private static readonly string[] Tabs = ["DEFENSE", "PERSONNEL", "CAMP", "CAMPAIGN", "EXCHANGE", "GEAR", "ABILITIES"];

    private string tab = "DEFENSE";
    private string? selected;
    private string selectedAbility = "";
    private string? abilityTroop;
    private string selectedGear = "";
    private decimal gearSalePrice = 10m;
    private decimal exchangeQuantity = 10m;
    private decimal exchangeUnitPrice = 1m;
    private string status = "";
    private string companyName = "";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for every request
    /// and for the session file.
    /// </summary>
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<int, List<Scenery>> sceneryByZone = new();
    private readonly Camera camera = new();
    /// <summary>
    /// ScrollWheelValue is cumulative, so each frame's wheel movement is the difference from this
    /// stored value.
    /// </summary>
    private int lastWheel;
    /// <summary>
    /// Holds the instance Poll last posted, so Receive can tell whether the pending order was the
    /// one that went out.
    /// </summary>
    private GameCommand? sentCommand;

    public MarchGame(string[] args)
    {
        // The interface is laid out for a 1360 x 860 window.
        graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1360, PreferredBackBufferHeight = 860 };
        IsMouseVisible = true;
        Window.Title = "Tower Defense Company";
        // Gives the argument after the first occurrence of the name, or null when the name is
        // absent or last; for example ["--tab","camp"] gives "camp" for "--tab".
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        // A timeout raises TaskCanceledException, which both request paths catch as a lost
        // connection.
        http = new HttpClient { BaseAddress = new Uri(Option("--server") ?? DefaultServer), Timeout = TimeSpan.FromSeconds(10) };
        sessionPath = Option("--session") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TowerDefense", "session.json");
        screenshot = Option("--screenshot") ?? "";
        initialTab = Option("--tab")?.ToUpperInvariant() ?? "";
        // Any other --tab value leaves the DEFENSE tab.
        if (Tabs.Contains(initialTab)) tab = initialTab;
        skipReport = args.Contains("--skip-report");
        exitAfterFrame = args.Contains("--exit-after-frame");
        // Typed characters go to the company-name field while it has the focus.
        Window.TextInput += (_, e) =>
        {
            // Focus 0 is the company-name field; with any other focus, typed characters are
            // ignored.
            if (focus != 0) return;
            // Backspace drops the last character, and on an empty name it leaves the name empty.
            if (e.Key == Keys.Back) companyName = companyName.Length > 0 ? companyName[..^1] : "";
            else if (e.Key == Keys.Enter) FoundCompany();
            else if (!char.IsControl(e.Character) && companyName.Length < 32) companyName += e.Character;
        };
    }

    protected override void Initialize()
    {
        // The base Initialize calls LoadContent, so the canvas exists before the first Draw.
        base.Initialize();
        // A saved session resumes at once; without one the sign-in screen is shown.
        if (File.Exists(sessionPath))
        {
            // A file that is not valid JSON, or that deserializes to null, leaves an empty
            // session, which means sign-in.
            try { session = JsonSerializer.Deserialize<Session>(File.ReadAllText(sessionPath), json) ?? new(); }
            catch (JsonException) { session = new(); }
        }
        // Only a session with a token starts polling; otherwise the name field takes focus.
        if (session.Token.Length > 0) { status = "CONNECTING TO " + http.BaseAddress; network = Poll(); }
        else focus = 0;
    }

    protected override void LoadContent()
    {
        var art = Path.Combine(AppContext.BaseDirectory, "art");
        // When no art folder sits beside the executable, the canvas is given null instead of a
        // path.
        canvas = new PixelCanvas(GraphicsDevice, Directory.Exists(art) ? art : null);
    }

    protected override void Update(GameTime gameTime)
    {
        // Running game time in seconds; pollAt is compared against it.
        seconds += gameTime.ElapsedGameTime.TotalSeconds;
        // Results are applied only after the task has finished, and always here on the game
        // thread.
        if (network is { IsCompleted: true }) Receive();
        // A routine poll starts only when no request is running, a token is held and the scheduled
        // time has passed.
        if (network is null && session.Token.Length > 0 && seconds >= pollAt) network = Poll();
        if (IsActive)
        {
            var mouse = Mouse.GetState();
            var wheel = mouse.ScrollWheelValue - lastWheel;
            lastWheel = mouse.ScrollWheelValue;
            // The wheel scrolls the roster under the pointer and zooms the battlefield elsewhere.
            if (wheel != 0 && company is not null && !reportOpen)
            {
                // Over the roster, a wheel step moves the offset by one, clamped to 0..Count-10;
                // with 14 troops the offset stays within 0..4, and with 10 or fewer it stays 0.
                if (new Rectangle(28, 94, 298, 570).Contains(mouse.Position))
                    rosterOffset = Math.Clamp(rosterOffset - Math.Sign(wheel), 0, Math.Max(0, company.Troops.Count - 10));
                else if (tab == "DEFENSE")
                    camera.Zoom = Math.Clamp(camera.Zoom * (wheel > 0 ? 1.1f : 1 / 1.1f), .5f, 2f);
            }
            var keys = Keyboard.GetState();
            // Each axis is -1, 0 or +1 from the arrow keys, and opposite keys cancel.
            var pan = new Vector2((keys.IsKeyDown(Keys.Right) ? 1 : 0) - (keys.IsKeyDown(Keys.Left) ? 1 : 0), (keys.IsKeyDown(Keys.Down) ? 1 : 0) - (keys.IsKeyDown(Keys.Up) ? 1 : 0));
            // Arrows pan only when the name field lacks focus; the speed of 400 per second is
            // divided by zoom, so at zoom 2 the position moves 200 per second.
            if (focus != 0) camera.Position += pan * (float)(400 * gameTime.ElapsedGameTime.TotalSeconds) / camera.Zoom;
        }
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(new Color(10, 13, 15));
        canvas!.Begin();
        // The sign-in screen stays until the first company state has been applied.
        if (company is null) DrawSignIn();
        else DrawGame();
        DrawCommandBar();
        // The report is drawn after the command bar so it sits on top.
        if (company is not null && reportOpen) DrawReport();
        canvas.End();
        drawnFrames++;
        // The screenshot is the first frame drawn with company state.
        if (screenshot.Length > 0 && !screenshotCaptured && company is not null)
        {
            // The flag is set before saving, so exactly one capture is made even if saving throws.
            screenshotCaptured = true;
            SaveScreenshot(screenshot);
            // Exiting after a frame takes effect only together with a screenshot, once company
            // state is shown.
            if (exitAfterFrame) Exit();
        }
        base.Draw(gameTime);
    }

    private void SaveScreenshot(string path)
    {
        int width = GraphicsDevice.PresentationParameters.BackBufferWidth, height = GraphicsDevice.PresentationParameters.BackBufferHeight;
        var pixels = new Color[width * height];
        // Reads the frame just drawn, since this runs before the frame is presented.
        GraphicsDevice.GetBackBufferData(pixels);
        // The texture serves only to encode the PNG and is disposed with the file.
        using var texture = new Texture2D(GraphicsDevice, width, height);
        texture.SetData(pixels);
        using var file = File.Create(path);
        texture.SaveAsPng(file, width, height);
    }

    private void DrawSignIn()
    {
        canvas!.Panel(430, 230, 500, 300, true);
        canvas.Text("FOUND YOUR COMPANY", 460, 260, Gold, 3);
        canvas.Text("COMPANY NAME", 460, 320, Muted);
        var field = new Rectangle(460, 340, 440, 40);
        canvas.Fill(field.X, field.Y, field.Width, field.Height, new Color(35, 44, 48));
        // The cursor blinks every half second: (int)(seconds*2)%2 is 0 at 1.3 s (shown) and 1 at
        // 1.6 s (hidden).
        canvas.Text(companyName + (focus == 0 && (int)(seconds * 2) % 2 == 0 ? "_" : ""), field.X + 10, field.Y + 12, Ink, 2, 34);
        // Clicking the field gives it focus.
        if (canvas.Hit(field)) focus = 0;
        // Enabled only when no request is running and the trimmed name is not empty.
        if (canvas.Button("FOUND COMPANY", 460, 400, 440, 40, network is null && companyName.Trim().Length > 0)) FoundCompany();
        canvas.Text("SERVER " + http.BaseAddress, 460, 460, Muted, 1, 70);
        canvas.Text("YOUR COMPANY LIVES ON THE SERVER AND KEEPS RUNNING WHILE YOU ARE AWAY.", 460, 480, Muted, 1, 70);
    }

    private void FoundCompany()
    {
        // Repeats the button's conditions, since Enter in the name field also calls this.
        if (network is not null || companyName.Trim().Length == 0) return;
        status = "FOUNDING " + companyName.Trim().ToUpperInvariant() + "...";
        // The task runs on the thread pool and reports through receivedStatus and the flags;
        // Receive applies them.
        network = Task.Run(async () =>
        {
            try
            {
                var reply = await http.PostAsJsonAsync("companies", new { Name = companyName.Trim() }, json);
                var body = await reply.Content.ReadFromJsonAsync<JsonElement>(json);
                // A refused name shows the body's message property, or a fallback; a body that is
                // not JSON throws JsonException, caught below.
                if (!reply.IsSuccessStatusCode) { receivedStatus = body.TryGetProperty("message", out var message) ? message.GetString() : "THE SERVER REFUSED THE NAME."; return; }
                // The new id and token are written to disk so the next start resumes the company.
                session = new(body.GetProperty("companyId").GetString()!, body.GetProperty("token").GetString()!);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sessionPath))!);
                File.WriteAllText(sessionPath, JsonSerializer.Serialize(session, json));
                // Clears an earlier rejection so Receive does not log out straight after founding.
                credentialsRejected = false;
                receivedStatus = "COMPANY FOUNDED.";
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Receive reads this flag to mark the client disconnected.
                networkFailed = true;
                receivedStatus = "CONNECTION LOST: " + e.Message;
            }
        });
    }

    /// <summary>
    /// Sends the pending order, if any, then fetches the company and the public world. The replies
    /// wait in the received fields until Update applies them on the game thread.
    /// </summary>
    private async Task Poll()
    {
        try
        {
            // Takes a snapshot of the pending order; an order queued after this point waits for
            // the next poll.
            if (pending is { } command)
            {
                sentCommand = command;
                var sent = await http.SendAsync(Request(HttpMethod.Post, $"companies/{session.CompanyId}/commands", JsonContent.Create(command, options: json)));
                // A 401 stops the poll here; Receive then logs out.
                if (sent.StatusCode == HttpStatusCode.Unauthorized) { credentialsRejected = true; return; }
                var result = await sent.Content.ReadFromJsonAsync<CommandResult>(json);
                // An accepted order shows the server's message and a refused one is prefixed
                // REFUSED; a null result leaves the status alone.
                receivedStatus = result is null ? null : (result.Accepted ? "" : "REFUSED: ") + result.Message.ToUpperInvariant();
            }
            // A conditional GET: with the stored tag, an unchanged company comes back as 304 and
            // the current state is kept.
            var state = await http.SendAsync(Request(HttpMethod.Get, $"companies/{session.CompanyId}", null, companyTag));
            if (state.StatusCode == HttpStatusCode.Unauthorized) { credentialsRejected = true; return; }
            if (state.StatusCode != HttpStatusCode.NotModified)
            {
                state.EnsureSuccessStatusCode();
                var body = await state.Content.ReadFromJsonAsync<JsonElement>(json);
                receivedTicks = body.GetProperty("ticks").GetInt64();
                receivedCompany = body.GetProperty("company").Deserialize<CompanyState>(json);
                // A missing ETag stores an empty tag, so the next request is unconditional.
                companyTag = state.Headers.ETag?.Tag ?? "";
            }
            var shared = await http.SendAsync(Request(HttpMethod.Get, "world", null, worldTag));
            if (shared.StatusCode != HttpStatusCode.NotModified)
            {
                shared.EnsureSuccessStatusCode();
                // Clone gives an element that no longer depends on the parsed document.
                receivedWorld = (await shared.Content.ReadFromJsonAsync<JsonElement>(json)).Clone();
                worldTag = shared.Headers.ETag?.Tag ?? "";
            }
            // Only a poll that runs to the end clears the failure flag.
            networkFailed = false;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            networkFailed = true;
            receivedStatus = "CONNECTION LOST: " + e.Message.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Every request carries the session token as a Bearer header, and adds If-None-Match only when
    /// a tag is known.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content, string tag = "")
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        if (tag.Length > 0) request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(tag));
        return request;
    }

    /// <summary>
    /// Applies what the last request brought, on the game thread, and schedules the next poll about
    /// a second later.
    /// </summary>
    private void Receive()
    {
        // Cleared first, so Update and Command can start the next request.
        network = null;
        // An order given while a routine poll was already under way goes out with the next poll.
        if (sentCommand is not null && ReferenceEquals(sentCommand, pending)) pending = null;
        sentCommand = null;
        // An order still waiting polls on the next frame; otherwise the next poll is due one
        // second from now.
        pollAt = pending is null ? seconds + 1 : 0;
        if (receivedStatus is not null) { status = receivedStatus; receivedStatus = null; }
        // A rejected session logs out before any of the received data is applied.
        if (credentialsRejected) { Logout("THE SERVER DID NOT RECOGNISE THE SAVED SESSION. FOUND A COMPANY TO PLAY."); return; }
        connected = !networkFailed && session.Token.Length > 0;
        // Each received value is applied once and then cleared, so a later 304 leaves the current
        // value in place.
        if (receivedTicks is { } tick) { ticks = tick; receivedTicks = null; }
        if (receivedWorld.ValueKind != JsonValueKind.Undefined) { world = receivedWorld; receivedWorld = default; }
        if (receivedCompany is not null)
        {
            company = receivedCompany;
            receivedCompany = null;
            // Focus -1 takes focus away from the name field, which lets the arrows pan.
            focus = -1;
            // The first state opens the report once, unless it was skipped.
            if (!reportShown && !skipReport) reportOpen = true;
            // The CONNECTING message is cleared only on the first state, leaving any status set
            // later.
            if (!reportShown && status.StartsWith("CONNECTING", StringComparison.Ordinal)) status = "";
            reportShown = true;
        }
    }

    private void Logout(string message)
    {
        // Deleting the saved session makes the next start show the sign-in screen.
        if (File.Exists(sessionPath)) File.Delete(sessionPath);
        session = new();
        company = null!;
        world = default;
        // Empty tags make the next fetches unconditional, so a fresh sign-in gets full state.
        companyTag = worldTag = "";
        connected = reportOpen = reportShown = credentialsRejected = false;
        pending = null;
        focus = 0;
        status = message;
    }

    private void Command(string type, string? targetId, string? value = null)
    {
        // Only one order can be pending, and none is taken without company state or while
        // disconnected.
        if (company is null || pending is not null || !connected) return;
        // The id is a new 32-digit hex GUID, and the order carries the company revision it was
        // given against.
        pending = new GameCommand(Guid.NewGuid().ToString("N"), company.Revision, type, targetId, value);
        // If a poll is already running, it leaves this order alone; Receive sees that and polls
        // again on the next frame.
        network ??= Poll();
        // Writes status after queuing the order, so this message replaces any status that came
        // before.
        status = "SENDING " + type.ToUpperInvariant() + "...";
    }

    /// <summary>
    /// A button for a server order: disabled while an order is pending or the connection is down.
    /// </summary>
    private bool Btn(string text, int x, int y, int width, bool enabled = true, bool selected = false, bool forceAccent = false) =>
        canvas!.Button(text, x, y, width, 36, enabled && pending is null && connected, selected, forceAccent);

    /// <summary>
    /// How far behind the contact line an enemy stands, in screen pixels across the lane.
    /// </summary>
    private static float LaneBehind(float position, int lane) => (position - EnemyBehaviorSystem.ContactPosition) * 6.2f + lane;

    /// <summary>
    /// The name and health of a troop standing on the battlefield, drawn over its figure.
    /// </summary>
    private void Banner(float x, float y, TroopState troop, bool compact)
    {
        // The pip gets the health fraction; 30 of 120 gives 0.25.
        HealthPip(new Vector2(x, y), troop.Health / troop.MaxHealth);
        // The compact form draws only the pip; the selected troop's name is drawn in gold.
        if (!compact) MapText(troop.Name, (int)x - 12, (int)y + 8, troop.Id == selected ? Gold : Ink);
    }

    private sealed partial class EnemyDrawArgs
    {
        internal sealed class DrawContext { public MarchGame Owner = null!; }
        public DrawContext Context = null!;
        public EnemyState enemy = null!;
        public Vector2 foot;
        public int height;
        public EnemyRoleDefinition? role;
        public int BodyX, BodyY;
    }

    /// <summary>
    /// CAMP / MEDIC BAGS: hand loading at the home depot, the automatic refill policy of the
    /// selected combat medic, and the refill trips on the road.
    /// </summary>
    private void DrawMedicalLogistics()
    {
        var c = company;
        // A medic is taken only when the selected troop's job is a combat medic.
        var medic = Selected is { } t && AbilityContent.IsCombatMedic(t.JobId) ? t : null;
        canvas!.Text("MEDIC BAGS / 20-DOSE POUCHES", 353, 282, Gold, 2);
        canvas.Text($"HOME DEPOT MEDICAL {Amount(c.Depot.GetValueOrDefault("medical"))}", 353, 312, Ink);
        if (medic is null)
        {
            canvas.Text("SELECT A COMBAT MEDIC IN THE ROSTER", 353, 340, Muted);
        }
        else
        {
            canvas.Text($"{medic.Name} / POUCH {Amount(medic.CarriedMedical)}/{Amount(MedicalLogisticsContent.PackCapacity)} / PROTECTED {Amount(medic.ProtectedCarriedMedical)}", 353, 340, medic.CarriedMedical > 0 ? Green : Gold, 1, 155);
            // Hand loading needs the medic idle and off the lane at home; the server checks the rest.
            var home = c.Zone == 0 && medic.Cell < 0 && medic.Assignment == "idle";
            // With a capacity of 20, 12 carried and 30 in the depot, room is 8 and load is 8, so
            // LOAD offers 5 and FILL offers 8.
            var room = MedicalLogisticsContent.PackCapacity - medic.CarriedMedical;
            var load = Math.Min(room, c.Depot.GetValueOrDefault("medical"));
            if (Btn($"LOAD {Amount(Math.Min(5m, load))}", 353, 366, 200, home && load > 0)) Command("load-medical", medic.Id, Amount(Math.Min(5m, load)));
            if (Btn($"FILL {Amount(load)}", 565, 366, 200, home && load > 0)) Command("load-medical", medic.Id, Amount(load));
            if (Btn($"UNLOAD {Amount(medic.CarriedMedical)}", 777, 366, 220, home && medic.CarriedMedical > 0)) Command("unload-medical", medic.Id, Amount(medic.CarriedMedical));
            canvas.Text("AUTOMATIC REFILL / A RUNNER BRINGS DOSES WHEN THE POUCH FALLS TO 5, UP TO 20", 353, 424, Gold, 1, 155);
            // A medic without a saved policy gets null, shown as NO POLICY SAVED.
            var policy = c.MedicalLogistics.Policies.GetValueOrDefault(medic.Id);
            canvas.Text(policy is null ? "NO POLICY SAVED" : $"SAVED: {(policy.Enabled ? "ON" : "OFF")} / BELOW {Amount(policy.Threshold)} REFILL TO {Amount(policy.Load)} / {policy.Route.ToUpperInvariant()}", 353, 446, policy?.Enabled == true ? Green : Muted, 1, 155);
            // These toggles change only local settings; nothing reaches the server until SAVE
            // POLICY, so they stay usable while an order is pending.
            if (canvas.Button(refillEnabled ? "REFILL ON" : "REFILL OFF", 353, 470, 200, 34, true, refillEnabled)) refillEnabled = !refillEnabled;
            if (canvas.Button(refillOffRoad ? "ROUTE OFF-ROAD" : "ROUTE ROAD", 565, 470, 200, 34, true, refillOffRoad)) refillOffRoad = !refillOffRoad;
            // Only Enabled and Route are set here; the policy's other properties keep their
            // initializer defaults.
            if (Btn("SAVE POLICY", 777, 469, 220))
                Command("medical-refill-policy", medic.Id, JsonSerializer.Serialize(new MedicalRefillPolicy { Enabled = refillEnabled, Route = refillOffRoad ? "off-road" : "road" }, json));
        }
        var trips = c.MedicalLogistics.Trips;
        // Rounds up to pages of five, with at least one page; 11 trips give 3 pages and 0 trips
        // give 1.
        var pages = Math.Max(1, (trips.Count + 4) / 5);
        // Clamping keeps the page valid after trips finish and the count shrinks.
        medicalTripPage = Math.Clamp(medicalTripPage, 0, pages - 1);
        canvas.Text($"REFILL TRIPS / {trips.Count} / PAGE {medicalTripPage + 1}/{pages}", 353, 530, Gold);
        if (canvas.Button("PREV", 1080, 520, 110, 32, medicalTripPage > 0)) medicalTripPage--;
        if (canvas.Button("NEXT", 1200, 520, 110, 32, medicalTripPage + 1 < pages)) medicalTripPage++;
        var y = 562;
        foreach (var trip in trips.Skip(medicalTripPage * 5).Take(5))
        {
            // A runner or medic missing from the roster is shown by its id.
            string Name(string id) => c.Troops.FirstOrDefault(t => t.Id == id)?.Name ?? id;
            // Refuge is checked first, then delivery; otherwise the trip is still on its way out.
            var state = trip.Refuge ? "WAITING IN REFUGE" : trip.Delivered ? "RUNNER RETURNS " + Remaining(trip.ReturnTick) : "ARRIVES " + Remaining(trip.ArrivalTick);
            canvas.Text($"{Name(trip.RunnerId)} TO {Name(trip.MedicId)}: {Amount(trip.Amount)} DOSES / ZONE {trip.Zone} / {state}{TransportNote(trip.RunnerId)}", 353, y, trip.Refuge ? Gold : Green, 1, 155);
            y += 22;
        }
        // With no trips, y is still 562, so the message fills the first row.
        if (trips.Count == 0) canvas.Text("NO REFILL TRIPS ON THE ROAD", 353, y, Muted);
        canvas.Text("REFILLS NEED AN IDLE SUPPLY RUNNER WITH A CARRYING FRAME. DOSES ON A FALLEN CARRIER ARE LOST.", 353, 779, Muted, 1, 155);
    }

    /// <summary>
    /// CAMPAIGN: enrolling the selected troop in the next national event, handing a commitment to a
    /// replacement, and donating home stock to the event.
    /// </summary>
    private void DrawNationalService(CompanyState c)
    {
        var troop = Selected;
        var duties = NationalContent.Duties;
        canvas!.Text("NATIONAL SERVICE", 353, 392, Gold, 2);
        // Each press steps to the next duty, starting from the empty value, which means the job's
        // own duty.
        if (canvas.Button("DUTY: " + (nationalDuty.Length == 0 ? "BY JOB" : duties[nationalDuty].Name.ToUpperInvariant()), 1080, 384, 240, 32))
            nationalDuty = Next(["", .. duties.Keys], nationalDuty);
        // Null both when no troop is selected and when the troop has no commitment.
        var commitment = troop is null ? null : NationalSystem.Commitment(c, troop.Id);
        if (troop is null) canvas.Text("SELECT A TRAINED MILITARY TROOP TO ENROLL IT IN THE NEXT EVENT", 353, 424, Muted);
        else if (commitment is not null)
        {
            canvas.Text($"{troop.Name}: {commitment.Status.ToUpperInvariant()} / EVENT {commitment.Event} / {commitment.Tier.ToUpperInvariant()} / {commitment.Duty.ToUpperInvariant()}", 353, 424, Green, 1, 120);
            // Cancelling is offered only while the troop is enrolled or traveling.
            if (Btn("CANCEL ENROLLMENT", 353, 446, 260, commitment.Status is NationalSystem.Enrolled or NationalSystem.Traveling)) Command(NationalSystem.CancelCommand, troop.Id);
            // Marks the troop as the source of the hand-over; no order is sent until a replacement
            // is chosen.
            if (canvas.Button(replaceFrom == troop.Id ? "CHOOSING REPLACEMENT" : "HAND TO A REPLACEMENT", 625, 446, 300, 36, commitment.Status == NationalSystem.Enrolled, replaceFrom == troop.Id)) replaceFrom = troop.Id;
        }
        else
        {
            var x = 353;
            // Each tier is sent with the chosen duty, or the job's own duty when none is chosen.
            foreach (var tier in NationalContent.Tiers.Values)
            {
                // The value is the tier id, with ":duty" added when a duty is chosen; only living
                // Military troops can enroll.
                if (Btn("ENROLL " + tier.Name.ToUpperInvariant(), x, 420, 300, troop.Career == "Military" && troop.Alive)) Command(NationalSystem.EnrollCommand, troop.Id, tier.Id + (nationalDuty.Length > 0 ? ":" + nationalDuty : ""));
                x += 312;
            }
            var from = c.Troops.FirstOrDefault(t => t.Id == replaceFrom);
            // The hand-over button shows only while the source troop is still enrolled, and
            // sending it clears the choice.
            if (from is not null && NationalSystem.Commitment(c, from.Id) is { Status: NationalSystem.Enrolled })
                if (Btn($"REPLACE {from.Name} WITH {troop.Name}", 353, 462, 560)) { Command(NationalSystem.ReplaceCommand, from.Id, troop.Id); replaceFrom = ""; }
        }
        var resources = NationalContent.DonationPoints.Keys.ToArray();
        // Clamping keeps the index valid if the set of donation resources shrinks.
        donationResource = Math.Clamp(donationResource, 0, resources.Length - 1);
        var resource = resources[donationResource];
        canvas.Text("DONATE 10 HOME " + resource.ToUpperInvariant() + " TO THE NEXT EVENT", 353, 512, Gold);
        // Steps through the resources and wraps back to the first.
        if (canvas.Button("RESOURCE", 1080, 502, 240, 32)) donationResource = (donationResource + 1) % resources.Length;
        var dx = 353;
        // Offers each advantage whose cost includes this resource, plus the reserve when the
        // resource counts as a reserve.
        foreach (var purpose in NationalContent.Advantages.Values.Where(a => a.Cost.ContainsKey(resource)).Select(a => (a.Id, a.Name))
            .Concat(NationalContent.ReserveResources.Contains(resource) ? [(NationalSystem.ReservePurpose, "Reserve")] : []))
        {
            // Enabled only with at least 10 in the home depot; the value reads
            // purpose:resource:10.
            if (Btn(purpose.Name.ToUpperInvariant(), dx, 532, 300, c.Depot.GetValueOrDefault(resource) >= 10)) Command(NationalSystem.DonateCommand, null, $"{purpose.Id}:{resource}:10");
            dx += 312;
        }
        // An unchanged dx means no purpose button was drawn.
        if (dx == 353) canvas.Text("NO NATIONAL PURPOSE TAKES " + resource.ToUpperInvariant(), 353, 540, Muted);
    }
}
