/*
 * Runs a networked mail perch: players load the container's inventory and a text note, and send
 * them to another perch. All shared state lives on the perch's ZDO so it replicates: name, tier,
 * draft, meals, flight log, inbox and mailbox. Awake starts three timers. CollectArrivals moves
 * due deliveries from the inbox into the cargo slots and the mailbox, CheckLandings plays a
 * landing near the local player, and SyncTier re-sizes the container when the stored tier changes.
 * Rename, draft, feed, upgrade, send and letter edits first claim ownership through EnsureOwner,
 * so writes are made by the owning client. Send prices the flight from distance, weight, meal
 * speed and tier, hands the Delivery to RavenNet, then clears cargo and draft and uses up a meal
 * and a flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RavenPost
{
    // A perch container that sends its cargo and a note to another perch.
    // Deliveries wait in the destination's inbox until their arrival time,
    // then move into its cargo slots; notes go to its mailbox.
    public class RavenPerch : MonoBehaviour, TextReceiver
    {
        // ---- lifecycle -----------------------------------------------------

        private ZNetView _nview;
        /// <summary>
        /// The Container on this object; its inventory is the cargo hold that ApplyTier resizes and
        /// Send empties.
        /// </summary>
        private Container _container;

        /// <summary>
        /// Static, so PerchTiers.ValidateItems runs once per process, on the first perch that has a
        /// ZDO, not once per perch.
        /// </summary>
        private static bool s_validatedTiers;

        /// <summary>
        /// The tier last applied to the container on this client; SyncTier compares it with the
        /// stored tier.
        /// </summary>
        private int _appliedTier;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();

            // Without a valid ZDO the object is not a networked perch, so no handler, registration
            // or timer is set up.
            if (!_nview || _nview.GetZDO() == null)
                return;

            WearNTear wnt = GetComponent<WearNTear>();
            // On destruction, OnDestroyed drops the cargo still waiting in the inbox.
            if (wnt) wnt.m_onDestroyed += OnDestroyed;

            if (!s_validatedTiers)
            {
                s_validatedTiers = true;
                PerchTiers.ValidateItems();
            }

            // Marks PostOffice's perch list as stale, so this perch can appear as a destination
            // elsewhere.
            PostOffice.InvalidatePerches();
            // Starts from the stored tier, so SyncTier only reacts to later changes.
            _appliedTier = TierIndex;

            // The 0.5 s landing tick matters: with a lead of at least 1.5 s, some tick sees
            // timeLeft between 1.0 and 1.5 s before arrival.
            InvokeRepeating(nameof(CollectArrivals), 1f, 2f);
            InvokeRepeating(nameof(CheckLandings), 0.5f, 0.5f);
            InvokeRepeating(nameof(SyncTier), 2f, 2f);
        }

        // Pick up tier changes made by whoever holds the owner.
        private void SyncTier()
        {
            // TierIndex is read from the ZDO each time, so an upgrade written on another client
            // shows here within one tick.
            int now = TierIndex;
            if (now != _appliedTier)
            {
                _appliedTier = now;
                ApplyTier(_container, Tier);
            }
        }

        // ---- landings --------------------------------------------------------

        // When a delivery is about to arrive and the local player is near
        // the perch, a landing raven is shown, once per delivery per session.

        private const float LandingViewDistance = 80f;
        /// <summary>
        /// Static, so it covers every perch and outlives a perch object being reloaded; keyed by
        /// Delivery.Key with this perch's id.
        /// </summary>
        private static readonly HashSet<string> s_landingsShown = new HashSet<string>();

        private void CheckLandings()
        {
            Player player = Player.m_localPlayer;
            // Landings only matter to the local viewer, so the check stops when there is no local
            // player or it is beyond 80 m.
            if (Zdo == null || !player
                || Vector3.Distance(player.transform.position, transform.position) > LandingViewDistance)
                return;

            double now = PostOffice.Now;
            foreach (Delivery d in PostOffice.ReadInbox(Zdo))
            {
                double timeLeft = d.ArriveAt - now;
                // Only deliveries due within their lead window land. Example: sent at 100, due at
                // 110, landing seconds 6: the lead is 5, so ticks from time 105 to 110 match.
                if (timeLeft < 0 || timeLeft > LandingLeadFor(d))
                    continue; // already arrived, or still far away

                // HashSet.Add returns false for a key it already holds, so a delivery seen on
                // several ticks lands only once.
                if (!s_landingsShown.Add(d.Key(Zdo.m_uid)))
                    continue;

                // Floored at 0.5 s, so an arrival due right now still gets a short animation.
                float lead = (float)Math.Max(0.5, timeLeft);
                // The seated raven hides for the same time the visitor is airborne.
                HideSeatedRaven(lead);
                RavenFlight.Land(SeatPosition, d.FromPos, lead);
            }
        }

        // How long the visitor is airborne before it lands: half the whole
        // flight, clamped.
        private static float LandingLeadFor(Delivery d)
        {
            // A delivery with no send time gets the full landing time.
            if (d.SentAt <= 0)
                return RavenFlight.LandingSeconds;
            // Example: a 10 s flight gives 5 s, and a 2 s flight gives 1 s, raised to 1.5 s.
            return Mathf.Clamp((float)(d.ArriveAt - d.SentAt) * 0.5f, 1.5f, RavenFlight.LandingSeconds);
        }

        // ---- tiers ----------------------------------------------------------

        public int TierIndex
            => Zdo == null ? 0 : Mathf.Clamp(Zdo.GetInt(PerchTiers.TierKey, 0), 0, PerchTiers.Max);

        /// <summary>
        /// The clamped index keeps PerchTiers.Get within 0 to Max, even for a bad stored value.
        /// </summary>
        internal PerchTier Tier => PerchTiers.Get(TierIndex);
        /// <summary>
        /// Null at the top tier, which Upgrade reads as nothing left to buy.
        /// </summary>
        internal PerchTier NextTier => TierIndex >= PerchTiers.Max ? null : PerchTiers.Get(TierIndex + 1);

        // Sizes the container to the tier, grown as needed so no stored item
        // falls outside the grid, and applies the same size and name to the
        // backing Inventory through cached reflection.
        internal static void ApplyTier(Container container, PerchTier tier)
        {
            // The tier name is also written to the Inventory below, if that field was found.
            container.m_name = tier.Name;
            int w = tier.CargoWidth, h = tier.CargoHeight;
            Inventory inv = container.GetInventory();
            // With no inventory yet, only the container's own width and height are set.
            if (inv == null)
            {
                container.m_width = w;
                container.m_height = h;
                return;
            }

            // Example: a 4x2 tier holding an item at grid (5,1) ends up 6 wide. A downgrade never
            // pushes stored items off the grid.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Grid positions are zero-based, hence the +1.
                w = Mathf.Max(w, item.m_gridPos.x + 1);
                h = Mathf.Max(h, item.m_gridPos.y + 1);
            }

            container.m_width = w;
            container.m_height = h;
            // A field AccessTools could not find is null, and the ?. skips it.
            s_invWidth?.SetValue(inv, w);
            s_invHeight?.SetValue(inv, h);
            s_invName?.SetValue(inv, tier.Name);
        }

        public void Upgrade(Player player)
        {
            // NextTier is checked before ownership, so a maxed perch never claims the ZDO.
            PerchTier next = NextTier;
            // EnsureOwner comes last, so ownership is claimed only once the cheaper checks pass.
            if (Zdo == null || !player || next == null || !EnsureOwner(player))
                return;

            // A tier that needs items this game lacks is refused before anything is counted.
            if (next.MissingItems().Count > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    next.Name + " needs items this game doesn't have yet (see config)");
                return;
            }

            Inventory inv = player.GetInventory();
            // Every requirement is checked before any is removed, so a shortfall on a later item
            // never costs the player the earlier ones.
            foreach (KeyValuePair<string, int> req in next.Requirements())
            {
                ItemDrop.ItemData data = PerchTiers.ItemData(req.Key);
                // Items are counted and removed by shared name, so all stacks of that item count.
                if (inv.CountItems(data.m_shared.m_name) < req.Value)
                {
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize($"Not enough {data.m_shared.m_name} ({req.Value} needed)"));
                    return;
                }
            }

            foreach (KeyValuePair<string, int> req in next.Requirements())
                inv.RemoveItem(PerchTiers.ItemData(req.Key).m_shared.m_name, req.Value);

            // The ZDO write replicates the tier; other clients apply it through SyncTier.
            Zdo.Set(PerchTiers.TierKey, next.Index);

            // _appliedTier is not updated here, so this client's next SyncTier applies the same
            // tier once more.
            ApplyTier(_container, next);

            player.Message(MessageHud.MessageType.Center,
                $"Upgraded to {next.Name}: {next.CargoWidth}x{next.CargoHeight} cargo, {RavenFood.FormatSpeed(next.SpeedMultiplier)} speed");
            Plugin.Log.LogInfo($"'{PerchName}' upgraded to {next.Name}");
        }

        // ---- state accessors -----------------------------------------------

        private ZDO Zdo => _nview && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>
        /// Without a ZDO the fixed default name shows; otherwise PostOffice decides the name.
        /// </summary>
        public string PerchName => Zdo == null ? "Raven Perch" : PostOffice.GetName(Zdo);

        // TextReceiver: lets players rename the perch.
        public string GetText() => Zdo?.GetString(PostOffice.NameKey, "") ?? "";

        /// <summary>
        /// TextReceiver entry point for a rename; it changes nothing unless the local player gets
        /// ownership.
        /// </summary>
        public void SetText(string text)
        {
            if (Zdo == null || !EnsureOwner(Player.m_localPlayer))
                return;

            // Null becomes empty and surrounding spaces are trimmed before storing.
            text = (text ?? "").Trim();
            Zdo.Set(PostOffice.NameKey, text);
            // Invalidated so other perches' destination lists pick up the new name.
            PostOffice.InvalidatePerches();
        }

        /// <summary>
        /// Every known perch except this one, compared by ZDO id; empty without a ZDO.
        /// </summary>
        internal List<PerchInfo> Destinations()
        {
            if (Zdo == null)
                return new List<PerchInfo>();
            return PostOffice.GetPerches().Where(p => p.Id != Zdo.m_uid).ToList();
        }

        /// <summary>
        /// If the stored choice is not in the list (none yet, or that perch is gone), this picks
        /// the first entry and stores it. A read can change the selection.
        /// </summary>
        internal PerchInfo SelectedDestination(List<PerchInfo> destinations)
        {
            if (destinations.Count == 0)
                return null;

            PerchInfo selected = destinations.FirstOrDefault(p => p.Id == _selectedDestination);
            if (selected == null)
            {
                selected = destinations[0];
                _selectedDestination = selected.Id;
            }

            return selected;
        }

        /// <summary>
        /// Stored per object and not replicated; there is no check that the id is a real perch.
        /// </summary>
        public void Select(ZDOID destination)
        {
            _selectedDestination = destination;
        }

        /// <summary>
        /// Straight-line distance between the two perch positions, height included.
        /// </summary>
        internal float DistanceTo(PerchInfo destination)
            => Vector3.Distance(transform.position, destination.Position);

        // Takes ownership of the perch ZDO so state edits replicate. While
        // the container is in use by someone else, ownership is not claimed
        // and the edit is refused rather than forking the state.
        private bool EnsureOwner(Player player)
        {
            // Ownership of the perch ZDO decides which client may write its state.
            if (Zdo == null)
                return false;
            if (_nview.IsOwner())
                return true;

            // Ownership is claimed only while the container is closed here and the ZDO's in-use
            // flag is clear, which also covers a container opened on another client.
            if (!_container.IsInUse() && Zdo.GetInt(ZDOVars.s_inUse, 0) == 0)
                _nview.ClaimOwnership();

            // Ownership is checked again, since the claim may not have taken effect.
            if (!_nview.IsOwner())
            {
                // Player may be null (OpenLetter passes null); then the refusal is silent.
                if (player)
                    player.Message(MessageHud.MessageType.Center, "Someone else is using this perch");
                return false;
            }
            return true;
        }

        // ---- cargo weight ---------------------------------------------------

        public float CargoWeight => _container.GetInventory()?.GetTotalWeight() ?? 0f;

        // ---- meals ----------------------------------------------------------

        public List<float> Meals => Zdo == null ? new List<float>() : RavenFood.ReadMeals(Zdo);

        /// <summary>
        /// Speed of the next flight: 1 with food off, the first queued meal, or the hungry speed.
        /// Example: HungrySpeed 0 gives 0.05, which keeps the flight-time divisor above zero.
        /// </summary>
        public float NextMealSpeed
        {
            get
            {
                if (!Plugin.UseFood.Value)
                    return 1f;
                List<float> meals = Meals;
                return meals.Count > 0 ? meals[0] : Mathf.Max(0.05f, Plugin.HungrySpeed.Value);
            }
        }

        /// <summary>
        /// Hunger only exists with food enabled; an empty meal queue means hungry.
        /// </summary>
        public bool IsHungry => Plugin.UseFood.Value && Meals.Count == 0;
        /// <summary>
        /// Only the Refuse setting stops a flight; other settings fly at the hungry speed.
        /// </summary>
        public bool RefusesToFly => IsHungry && Plugin.Hungry.Value == Plugin.HungryBehaviour.Refuse;

        /// <summary>
        /// The max shown is floored at 1, the same limit Feed uses.
        /// </summary>
        public string MealsStatus
        {
            get
            {
                if (!Plugin.UseFood.Value)
                    return "";
                List<float> meals = Meals;
                if (meals.Count > 0)
                    return $"Meals: {meals.Count}/{Mathf.Max(1, Plugin.MaxMeals.Value)} (next {RavenFood.FormatSpeed(meals[0])} speed)";
                return RefusesToFly
                    ? "<color=#ff6060>Hungry - won't fly until fed</color>"
                    : "<color=#ff9a40>Hungry - flies slowly (" + RavenFood.FormatSpeed(NextMealSpeed) + ")</color>";
            }
        }

        // ---- weight limit ---------------------------------------------------

        // The tier sets the weight limit.
        public float MaxCargoWeight => Tier.CargoWeightLimit;
        /// <summary>
        /// A tier limit of zero or less means no weight limit.
        /// </summary>
        public bool WeightLimited => MaxCargoWeight > 0f;
        /// <summary>
        /// The 0.001 margin lets a load exactly at the limit pass despite float rounding.
        /// </summary>
        public bool TooHeavy(float weight) => WeightLimited && weight > MaxCargoWeight + 0.001f;
        /// <summary>
        /// Zero or less turns off the flight cap.
        /// </summary>
        public static bool FlightsLimited => Plugin.MaxFlightsPerPeriod.Value > 0;
        /// <summary>
        /// At least one day, so the period division never divides by zero.
        /// </summary>
        private static int PeriodDays => Mathf.Max(1, Plugin.PeriodDays.Value);
        /// <summary>
        /// Integer division. Example: with 3-day periods, days 0 to 2 are period 0 and day 7 is
        /// period 2.
        /// </summary>
        private static int CurrentPeriod => RavenMail.Day(PostOffice.Now) / PeriodDays;

        // Flight log "period:count": an old period counts as zero, so the
        // sending paths never have to invalidate it explicitly.
        private const string FlightLogKey = "ravenpost_flights";

        /// <summary>
        /// An unparsable log, or one from an earlier period, reads as zero flights.
        /// </summary>
        public int FlightsUsed
        {
            get
            {
                string[] parts = (Zdo?.GetString(FlightLogKey, "") ?? "").Split(':');
                return parts.Length == 2 && int.TryParse(parts[0], out int period)
                    && period == CurrentPeriod && int.TryParse(parts[1], out int count)
                    ? count : 0;
            }
        }

        /// <summary>
        /// Never negative; int.MaxValue when flights are unlimited.
        /// </summary>
        public int FlightsLeft => FlightsLimited ? Mathf.Max(0, Plugin.MaxFlightsPerPeriod.Value - FlightsUsed) : int.MaxValue;

        /// <summary>
        /// Example: in period 4, "4:2" becomes "4:3", while a stale "3:5" reads as 0 and becomes
        /// "4:1".
        /// </summary>
        private void RecordFlight()
        {
            if (FlightsLimited && Zdo != null)
                Zdo.Set(FlightLogKey, $"{CurrentPeriod}:{FlightsUsed + 1}");
        }

        /// <summary>
        /// Wording for the hover text and messages.
        /// </summary>
        private static string PeriodName => PeriodDays == 1 ? "today" : $"these {PeriodDays} days";

        /// <summary>
        /// Empty when flights are unlimited, so hover text adds nothing useful.
        /// </summary>
        public string FlightsStatus
        {
            get
            {
                if (!FlightsLimited)
                    return "";
                int max = Plugin.MaxFlightsPerPeriod.Value;
                if (FlightsLeft > 0)
                    return $"Flights {PeriodName}: {FlightsUsed}/{max}";
                // The first day of the next period. Example: period 4 with 3-day periods resets on
                // day 15.
                int resetDay = (CurrentPeriod + 1) * PeriodDays;
                return $"<color=#ff6060>Tired ({max}/{max} {PeriodName}) - flies again on day {resetDay}</color>";
            }
        }

        /// <summary>
        /// Hover preview, using the current cargo weight and the next meal's speed, as Send does
        /// for cargo.
        /// </summary>
        internal float FlightSecondsTo(PerchInfo destination)
            => PostOffice.FlightSeconds(DistanceTo(destination), CargoWeight) / (NextMealSpeed * Tier.SpeedMultiplier);

        // Letters fly without weight and without meals.
        internal float LetterSecondsTo(PerchInfo destination)
            => PostOffice.FlightSeconds(DistanceTo(destination), 0f) / Tier.SpeedMultiplier;

        // Feeds the given item as the next meal. Returns false when the item
        // isn't food so the normal container interaction happens.
        public bool Feed(Player player, ItemDrop.ItemData item)
        {
            // Returning false lets the container open as usual.
            if (Zdo == null || !player)
                return false;

            // RavenFood gives a positive speed only for items it treats as food.
            float speed = RavenFood.SpeedFor(item);
            if (speed <= 0f)
                return false;            // not food: let the container handle it
            // Returning true stops the container from opening while food is in hand.
            if (!EnsureOwner(player))
                return true;             // holding food near a busy perch: don't eat the cursor

            List<float> meals = Meals;
            int max = Mathf.Max(1, Plugin.MaxMeals.Value);
            // MaxMeals is floored at 1, the same limit MealsStatus shows.
            if (meals.Count >= max)
            {
                player.Message(MessageHud.MessageType.Center, "The raven is full");
                return true;
            }

            // The meal is recorded only after the item actually left the player's inventory.
            if (!player.GetInventory().RemoveOneItem(item))
                return true;

            // Appended at the end; Send eats index 0, so meals are used in the order fed.
            meals.Add(speed);
            RavenFood.WriteMeals(Zdo, meals);
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize($"The raven ate {item.m_shared.m_name} ({RavenFood.FormatSpeed(speed)} speed) - {meals.Count}/{max} meals"));
            return true;
        }

        // Feeds the best food found in the player's inventory.
        public void FeedBest(Player player)
        {
            // Feed's result is ignored, since any refusal already messages the player.
            ItemDrop.ItemData item = RavenFood.BestFood(player.GetInventory());
            if (item == null)
                player.Message(MessageHud.MessageType.Center, "You have nothing the raven will eat");
            else
                Feed(player, item);
        }

        // ---- sending ---------------------------------------------------------

        public void NextDestination()
        {
            // Cycles through destinations in list order.
            if (Zdo == null)
                return;
            List<PerchInfo> destinations = Destinations();
            if (destinations.Count == 0)
                return;

            // FindIndex returns -1 when nothing is selected, so (−1+1) % n picks the first entry.
            // Example: index 2 of 3 wraps to 0.
            int index = destinations.FindIndex(p => p.Id == _selectedDestination);
            _selectedDestination = destinations[(index + 1) % destinations.Count].Id;
        }

        // Sends whatever is loaded to the selected destination: cargo, a
        // note, or both. A note on its own needs no food and carries no weight.
        public void Send(Player player)
        {
            // Ownership is claimed before reading cargo, so the inventory can't change on another
            // client mid-send.
            if (Zdo == null || !PostOffice.IsActive || !EnsureOwner(player))
                return;

            // May store the first destination as the selection.
            PerchInfo destination = SelectedDestination(Destinations());
            if (destination == null)
            {
                player.Message(MessageHud.MessageType.Center, "Build another Raven Perch to send to");
                return;
            }

            Inventory inv = _container.GetInventory();
            // Copied, because the inventory is emptied after packing.
            List<ItemDrop.ItemData> cargo = inv.GetAllItems().ToList();
            string note = Draft;
            bool hasNote = (note?.Length ?? 0) > 0;

            if (cargo.Count == 0 && !hasNote)
            {
                player.Message(MessageHud.MessageType.Center, "Put some cargo in the perch or write a note first");
                return;
            }

            // With no cargo the flight is a letter only: no weight check, no food needed and no
            // meal used.
            bool lettersOnly = cargo.Count == 0;
            // Items that can't be teleported are refused unless the config allows them or the
            // world has the teleport-all key. A letter has no cargo, so it passes.
            if (!Plugin.AllowNonTeleportable.Value && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                ItemDrop.ItemData banned = cargo.FirstOrDefault(i => !i.m_shared.m_teleportable);
                if (banned != null)
                {
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize("Ravens refuse to carry " + banned.m_shared.m_name));
                    return;
                }
            }

            float weight = inv.GetTotalWeight();
            // The weight limit only applies when cargo is carried.
            if (!lettersOnly && TooHeavy(weight))
            {
                player.Message(MessageHud.MessageType.Center,
                    $"Too heavy for the raven: {weight:0.#} / {MaxCargoWeight:0.#}");
                return;
            }

            // Letters count toward the flight cap only when LettersCountAsFlights is set.
            bool counted = !lettersOnly || Plugin.LettersCountAsFlights.Value;
            if (counted && FlightsLimited && FlightsLeft <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "The raven is tired - it rests until the next day");
                return;
            }

            // A hungry raven with the Refuse setting still carries a letter on its own.
            if (!lettersOnly && RefusesToFly)
            {
                player.Message(MessageHud.MessageType.Center, "Your raven is hungry - feed it first");
                return;
            }

            // Flight time: distance and weight, divided by the meal speed
            // (1 for a letter on its own) and the tier's speed.
            List<float> meals = Meals;
            // Example: 120 s base time, meal speed 1.5 and tier speed 2 give a 40 s flight.
            float speed = lettersOnly ? 1f : NextMealSpeed;
            float seconds = PostOffice.FlightSeconds(DistanceTo(destination), weight)
                            / (speed * Tier.SpeedMultiplier);
            // Both times are taken from PostOffice.Now, so the landing lead can be worked out from
            // ArriveAt minus SentAt.
            Delivery delivery = new Delivery
            {
                ArriveAt = PostOffice.Now + seconds,
                From = PerchName,
                Notified = false,
                Items = PostOffice.PackItems(cargo),
                FromPos = transform.position,
                Note = note ?? "",
                FromPlayer = player.GetPlayerName(),
                SentAt = PostOffice.Now
            };

            // RavenNet routes the delivery to the destination's id, with this perch's id as the
            // sender.
            RavenNet.SendDelivery(destination.Id, Zdo.m_uid, delivery);
            RavenHistory.Add(Zdo, new FlightRecord
            {
                Sent = true, SentAt = delivery.SentAt, ArriveAt = delivery.ArriveAt, OtherPerch = destination.Name,
                Player = delivery.FromPlayer, Cargo = RavenHistory.Summarize(cargo), Letter = hasNote
            });
            // Cleared only after packing, so the cargo leaves as packed data in the delivery.
            inv.RemoveAll();
            // Ownership is already held, so the setter's EnsureOwner passes.
            Draft = "";
            if (counted)
                RecordFlight();

            // The meal list was read before sending. Only a cargo flight with food on and a meal
            // queued uses one; a hungry flight uses none.
            if (!lettersOnly && Plugin.UseFood.Value && meals.Count > 0)
            {
                meals.RemoveAt(0);
                RavenFood.WriteMeals(Zdo, meals);
            }

            // Show the take-off locally and to other clients; the seated
            // raven stays hidden while it is away.
            float overall = speed * Tier.SpeedMultiplier;
            // Launch returns how long the take-off leg lasts; the seated raven stays hidden one
            // second past it.
            float leg = RavenFlight.Launch(SeatPosition, destination.Position, seconds, overall);
            HideSeatedRaven(leg + 1f);

            // The broadcast lets other clients show the same take-off.
            RavenNet.BroadcastTakeOff(SeatPosition, destination.Position, seconds, overall);

            // The message matches what was sent: a letter, cargo, or both.
            string what = lettersOnly ? "Letter" : hasNote ? "Raven and letter" : "Raven";
            player.Message(MessageHud.MessageType.Center,
                what + " sent to " + destination.Name + " - arrives in " + PostOffice.FormatDuration(seconds));
            // Logs stack count, distance, weight, note, meal speed and flight time.
            Plugin.Log.LogInfo($"Sent {cargo.Count} stack(s) from '{PerchName}' to '{destination.Name}', "
                               + $"{Vector3.Distance(transform.position, destination.Position):0} m, {weight:0.#} weight, note {(hasNote ? "yes" : "no")}, meal {RavenFood.FormatSpeed(speed)}, {seconds:0} s");
        }

        // ---- notes and mailbox ------------------------------------------------

        public string Draft
        {
            // Empty without a ZDO or when no draft is stored.
            get => Zdo?.GetString(RavenMail.DraftKey, "") ?? "";
            set
            {
                // Only the owner writes the draft; otherwise the assignment is dropped.
                if (Zdo == null || !EnsureOwner(Player.m_localPlayer))
                    return;
                string text = (value ?? "").Trim();
                // Trimmed, then cut to RavenMail.MaxNoteLength characters.
                if (text.Length > RavenMail.MaxNoteLength)
                    text = text.Substring(0, RavenMail.MaxNoteLength);
                Zdo.Set(RavenMail.DraftKey, text);
            }
        }

        /// <summary>
        /// Read fresh from the ZDO on each access; edits must be written back with RavenMail.Write.
        /// </summary>
        internal List<Letter> Mailbox => Zdo == null ? new List<Letter>() : RavenMail.Read(Zdo);
        public int UnreadLetters => Zdo == null ? 0 : RavenMail.UnreadCount(Zdo);

        // Marks the letter as read and returns it.
        internal Letter OpenLetter(int index)
        {
            // An index out of range returns null.
            List<Letter> mail = Mailbox;
            if (index < 0 || index >= mail.Count)
                return null;
            // If ownership can't be taken the letter is still returned but stays unread. The null
            // player means the refusal is silent.
            if (!mail[index].Read && EnsureOwner(null))
            {
                mail[index].Read = true;
                RavenMail.Write(Zdo, mail);
            }
            return mail[index];
        }

        public void DeleteLetter(int index)
        {
            List<Letter> mail = Mailbox;
            // A bad index or no ownership leaves the mailbox unchanged.
            if (index >= 0 && index < mail.Count && EnsureOwner(Player.m_localPlayer))
            {
                mail.RemoveAt(index);
                RavenMail.Write(Zdo, mail);
            }
        }

        // ---- the raven itself -------------------------------------------------

        // The seated raven is a child object of the perch; hiding and showing
        // it just toggles that child.
        private const string SeatedRavenName = "RavenPost_PerchedRaven";

        /// <summary>
        /// Transform.Find with a plain name searches only direct children, and runs on each access.
        /// </summary>
        private Transform SeatedRaven => transform.Find(SeatedRavenName);

        public Vector3 SeatPosition
        {
            get
            {
                Transform raven = SeatedRaven;
                // Without a seated raven, flights start and end 1.2 m above the perch origin.
                return raven ? raven.position : transform.position + Vector3.up * 1.2f;
            }
        }

        // Hides the seated raven for the given time, then shows it again.
        public void HideSeatedRaven(float seconds)
        {
            Transform raven = SeatedRaven;
            if (!raven)
                return;

            // Hiding the child object hides the raven; the perch itself stays active.
            raven.gameObject.SetActive(false);
            // A new hide cancels a pending show, so the raven comes back after the latest call's
            // delay, even if an earlier call asked for longer.
            CancelInvoke(nameof(ShowSeatedRaven));
            Invoke(nameof(ShowSeatedRaven), seconds);
        }

        private void ShowSeatedRaven()
        {
            Transform raven = SeatedRaven;
            if (raven)
                raven.gameObject.SetActive(true);
        }

        // ---- arrivals / cargo drop ------------------------------------------

        private void CollectArrivals()
        {
            // Only the owner unloads, so stacks move on just one client. Without an inventory the
            // inbox waits for a later tick.
            if (Zdo == null || !_nview.IsOwner() || !PostOffice.IsActive || _container.GetInventory() == null)
                return;

            List<Delivery> inbox = PostOffice.ReadInbox(Zdo);
            if (inbox.Count == 0)
                return;

            double now = PostOffice.Now;
            Inventory inv = _container.GetInventory();
            bool changed = false;

            // Rebuilt each tick: deliveries still in flight or only partly unloaded go back, fully
            // unloaded ones are dropped.
            List<Delivery> remaining = new List<Delivery>();
            foreach (Delivery d in inbox)
            {
                // Deliveries not yet due are kept as they are.
                if (!d.HasArrived(now))
                {
                    remaining.Add(d);
                    continue;
                }

                // Logged once per delivery, before its note and stacks move; Notified marks it
                // for the ticks that retry a delivery kept back for full slots.
                if (!d.Notified)
                {
                    // Set before the stacks move, so a retried delivery is logged in history only
                    // once.
                    d.Notified = true;
                    changed = true;
                    RavenHistory.Add(Zdo, new FlightRecord
                    {
                        Sent = false, SentAt = d.SentAt, ArriveAt = d.ArriveAt, OtherPerch = d.From, Player = d.FromPlayer,
                        Cargo = RavenHistory.Summarize(PostOffice.UnpackItems(d.Items).GetAllItems()), Letter = d.HasNote
                    });
                }

                // The note goes to the mailbox; the stacks move to the
                // cargo slots.
                if (d.HasNote)
                {
                    // The note is cleared after delivery, so retrying a kept-back delivery doesn't
                    // mail it twice.
                    RavenMail.Deliver(Zdo, d);
                    d.Note = "";
                    changed = true;
                }

                // Unpacked into a temporary inventory, so stacks can be offered to the cargo slots
                // one by one.
                Inventory cargo = PostOffice.UnpackItems(d.Items);
                List<ItemDrop.ItemData> keep = new List<ItemDrop.ItemData>();
                // Snapshot: AddItem fires the inventory changed event, and a
                // handler that touches the list must not break the loop.
                foreach (ItemDrop.ItemData item in cargo.GetAllItems().ToList())
                {
                    // A stack that doesn't fit stays in the delivery instead of being lost.
                    if (inv.CanAddItem(item) && inv.AddItem(item))
                        changed = true;
                    else
                        keep.Add(item);
                }

                if (keep.Count > 0)
                {
                    // Fewer kept stacks than packed means some moved, so the inbox must be
                    // rewritten.
                    if (keep.Count != cargo.NrOfItems())
                        changed = true; // we removed something
                    // Only the stacks that didn't fit are repacked.
                    d.Items = PostOffice.PackItems(keep);
                    remaining.Add(d);
                    // Retry next tick: the perch is full, but cargo space may
                    // free up later.
                }
                else
                {
                    // A fully unloaded delivery is dropped, which still changes the stored inbox.
                    changed = true;
                }
            }

            // Writes the inbox only when something changed, so idle ticks cause no ZDO write.
            if (changed)
                PostOffice.WriteInbox(Zdo, remaining);
        }

        private void OnDestroyed()
        {
            // Only the owner drops the stacks, so they appear once and not on every client.
            if (Zdo == null || !_nview.IsOwner())
                return;

            foreach (Delivery d in PostOffice.ReadInbox(Zdo))
            {
                foreach (ItemDrop.ItemData item in PostOffice.UnpackItems(d.Items).GetAllItems())
                {
                    // Scattered within 0.3 m around a point half a metre above the perch, with
                    // random rotation.
                    Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                    ItemDrop.DropItem(item, 0, pos, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
                }
            }

            // The inbox is cleared afterwards, so the same stacks can't be dropped again.
            PostOffice.WriteInbox(Zdo, new List<Delivery>());
            // The destroyed perch drops out of other perches' destination lists.
            PostOffice.InvalidatePerches();
        }

        // ---- hover text -------------------------------------------------------

        public string GetExtraHoverText()
        {
            // No ZDO, no hover text.
            if (Zdo == null)
                return "";

            StringBuilder sb = new StringBuilder();
            // Name and tier are always shown; the rest needs PostOffice to be active.
            sb.Append($"\n<color=orange>{PerchName}</color>  <color=grey>{Tier.Name}, {RavenFood.FormatSpeed(Tier.SpeedMultiplier)}</color>");

            // While PostOffice is inactive, only the name line shows.
            if (!PostOffice.IsActive)
                return sb.ToString();

            List<PerchInfo> destinations = Destinations();
            PerchInfo destination = SelectedDestination(destinations);
            if (destination == null)
            {
                sb.Append("\n<color=grey>Build another perch to send to</color>");
            }
            else
            {
                float d = DistanceTo(destination);
                float seconds = FlightSecondsTo(destination);
                // The position counter is shown only with more than one destination; FindIndex is
                // zero-based, hence +1.
                sb.Append($"\n[<color=yellow><b>{Plugin.NextDestinationKey.Value}</b></color>] To: {destination.Name} "
                          + $"({PostOffice.FormatDistance(d)}, {PostOffice.FormatDuration(seconds)})"
                          + (destinations.Count > 1
                              ? $"  <color=grey>{destinations.FindIndex(p => p.Id == destination.Id) + 1}/{destinations.Count}</color>"
                              : ""));
                sb.Append($"\n[<color=yellow><b>{Plugin.SendKey.Value}</b></color>] Send cargo");
            }

            sb.Append($"\n[<color=yellow><b>{Plugin.RenameKey.Value}</b></color>] Rename");

            if (Plugin.UseFood.Value)
            {
                sb.Append("\n" + MealsStatus);
                sb.Append("\n<color=grey>Use food from your hotbar on the perch to feed</color>");
            }
            if (FlightsLimited)
                sb.Append("\n" + FlightsStatus);

            // The letter count and plural match the mailbox's unread letters.
            int unread = UnreadLetters;
            if (unread > 0)
                sb.Append($"\n<color=yellow>{unread} unread letter{(unread == 1 ? "" : "s")} - open the perch to read</color>");
            // The draft preview is cut to 28 characters by RavenMail.Preview.
            if ((Draft?.Length ?? 0) > 0)
                sb.Append("\n<color=grey>Note ready: \"" + RavenMail.Preview(Draft, 28) + "\"</color>");

            List<Delivery> inbox = PostOffice.ReadInbox(Zdo);
            if (inbox.Count > 0)
            {
                double now = PostOffice.Now;
                // Due deliveries still in the inbox were kept back because the cargo slots are
                // full. Those not yet due are sorted so the first is the next arrival.
                List<Delivery> incoming = inbox.Where(d => !d.HasArrived(now)).OrderBy(d => d.ArriveAt).ToList();
                // Everything in the inbox that has arrived is waiting for cargo space.
                int waiting = inbox.Count - incoming.Count;

                if (incoming.Count > 0)
                    sb.Append($"\nIncoming: {incoming.Count} raven(s), next in {PostOffice.FormatDuration(incoming[0].ArriveAt - now)}");
                if (waiting > 0)
                    sb.Append($"\n<color=yellow>{waiting} delivery(s) waiting - make room in the cargo slots</color>");

            }

            return sb.ToString();
        }

        // ---- private state ----------------------------------------------------

        private ZDOID _selectedDestination = ZDOID.None;

        // Inventory fields, looked up once.
        private static readonly FieldInfo s_invWidth = AccessTools.Field(typeof(Inventory), "m_width");
        /// <summary>
        /// AccessTools.Field returns null if the field is missing, which ApplyTier's ?. handles.
        /// </summary>
        private static readonly FieldInfo s_invHeight = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo s_invName = AccessTools.Field(typeof(Inventory), "m_name");
    }
}
