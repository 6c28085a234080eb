/*
 * Puts a Raven Perch window beside the container panel of the inventory screen and keeps it in
 * step with the open container. Each Tick reads the inventory screen's private current-container
 * field to find a RavenPerch. On the first hit it builds every widget once into static fields,
 * which all views share. After that it shows the panel, resets paging and the tab when the perch
 * changes, and redraws at most every half second. Refresh uses s_tab and s_reading to choose one
 * of five views and fills it from the perch. Button callbacks call into the perch, then redraw at
 * once so the result shows without waiting for the timer.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RavenPost
{
    // The window shown while the perch chest is open in the inventory screen. It is anchored
    // to the right of the container panel so both stay on screen.
    //
    // The inventory screen already appears and disappears with the chest, so the window simply
    // rides along with it instead of carrying its own open/close logic.
    internal static class SendWindow
    {
        /// <summary>
        /// Sizes both the destination list and the mail list, and the two row-target arrays below,
        /// which are allocated once at static initialization.
        /// </summary>
        private const int RowsPerPage = 6;
        private const float Width = 320f;
        private const float Height = 560f;
        /// <summary>
        /// Both the vertical step between list rows and AddButton's default button height.
        /// </summary>
        private const float RowHeight = 34f;
        // Where the destination list starts. Everything below it is laid out downwards.
        private const float ListTop = -112f;

        /// <summary>
        /// Gold marks titles, headers, the current tab and the chosen destination. Plain is
        /// ordinary text. Faded is for hints, read letters and the empty-note line.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.83f, 0.35f);
        private static readonly Color Plain = new Color(0.9f, 0.9f, 0.85f);
        private static readonly Color Faded = new Color(0.65f, 0.63f, 0.6f);

        /// <summary>
        /// Reflection handle on InventoryGui's private current-container field. OpenPerch reads it
        /// on every Tick to learn which chest the inventory screen is showing.
        /// </summary>
        private static readonly FieldInfo s_currentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        // ----------------------------------------------------------------- widgets

        private static GameObject s_panel;
        /// <summary>
        /// Rewritten with the perch's name on every Refresh, so the text given in Build is only a
        /// placeholder.
        /// </summary>
        private static Text s_title;
        /// <summary>
        /// The four tab buttons. SetTab rewrites their labels, colours and font size on every
        /// Refresh.
        /// </summary>
        private static Button s_sendTab;
        private static Button s_mailTab;
        private static Button s_perchTab;
        private static Button s_logTab;

        /// <summary>
        /// Chooses the view Refresh shows. Mail has two views, the letter list and the open letter,
        /// and s_reading picks between them.
        /// </summary>
        private enum Tab { Send, Mail, Perch, Log }
        private static Tab s_tab = Tab.Send;
        // Set by the caller so the next newly opened perch starts on the send tab.
        private static bool s_openOnSendTab;

        // The perch's tier and upgrade panel.
        private const int CostLines = 4;
        /// <summary>
        /// The perch-tab widgets. They are only filled while that tab is active, so their text can
        /// be stale while hidden.
        /// </summary>
        private static GameObject s_perchView;
        private static Text s_tierHeader;
        private static Text s_tierStats;
        private static Text s_perchMeals;
        private static Button s_perchFeed;
        private static Text s_nextHeader;
        /// <summary>
        /// Holds exactly CostLines texts once Build has run. It is cleared at the start of Build so
        /// a rebuild does not append a second set.
        /// </summary>
        private static readonly List<Text> s_costLines = new List<Text>();
        private static Button s_upgrade;
        private static GameObject s_sendView;
        /// <summary>
        /// s_destRows and s_destTexts run in parallel, one entry per visible row. s_destTargets
        /// maps each row of the current page back to the perch shown in it.
        /// </summary>
        private static readonly List<Button> s_destRows = new List<Button>();
        private static readonly List<Text> s_destTexts = new List<Text>();
        private static readonly ZDOID[] s_destTargets = new ZDOID[RowsPerPage];
        private static Button s_destPrev;
        private static Button s_destNext;
        private static Text s_destPage;
        private static Text s_info;
        private static Text s_noteLine;
        private static Button s_writeNote;
        private static Button s_clearNote;
        private static Button s_feed;
        private static Button s_send;

        private static GameObject s_mailView;
        private static readonly List<Button> s_mailRows = new List<Button>();
        private static readonly List<Text> s_mailTexts = new List<Text>();
        /// <summary>
        /// Mailbox index behind each visible mail row, or -1 when the row is unused, so a click can
        /// find the real letter.
        /// </summary>
        private static readonly int[] s_mailTargets = new int[RowsPerPage];
        private static Button s_mailPrev;
        private static Button s_mailNext;
        private static Text s_mailPage;
        private static Text s_mailHint;

        private static GameObject s_readView;
        private static Text s_readHeader;
        private static Text s_readBody;

        // A page of the perch's flight log, newest first, with its own taller rows.
        private const int LogRowsPerPage = 7;
        private const float LogRowHeight = 44f;
        private static GameObject s_logView;
        private static readonly List<Text> s_logTexts = new List<Text>();
        private static Button s_logPrev;
        private static Button s_logNext;
        private static Text s_logPage;
        private static Text s_logHint;
        /// <summary>
        /// Can be pushed out of range by the arrow buttons. RefreshLog clamps it before use.
        /// </summary>
        private static int s_logPageIndex;

        /// <summary>
        /// The perch the window is showing. Tick compares it with the currently open perch to
        /// notice a switch, and it is null whenever no perch is open.
        /// </summary>
        private static RavenPerch s_perch;
        /// <summary>
        /// Like the log index, both are only clamped inside their refresh methods, so the arrow
        /// buttons may leave them briefly out of range.
        /// </summary>
        private static int s_destPageIndex;
        private static int s_mailPageIndex;
        // Letter index currently open on the read view, or -1 for the list.
        private static int s_reading = -1;

        // ------------------------------------------------------------------- build

        private static bool Build()
        {
            // Build returns false while any prerequisite is missing. s_panel stays null in that
            // case, so Tick tries again on its next call.
            InventoryGui gui = InventoryGui.instance;
            if (!gui || !gui.m_container || GUIManager.Instance == null || !GUIManager.Instance.AveriaSerifBold)
            {
                return false;
            }

            // Tick rebuilds whenever s_panel compares false, which in Unity includes a destroyed
            // object. Emptying the lists first keeps them the same length as the new widgets.
            s_destRows.Clear();
            s_destTexts.Clear();
            s_mailRows.Clear();
            s_mailTexts.Clear();
            s_costLines.Clear();
            s_logTexts.Clear();
            // Cleared so that Tick treats the open perch as newly opened after a rebuild and
            // resets tab and page state.
            s_perch = null;

            // The panel is parented to the container panel, with both anchors at that panel's
            // top-right corner.
            s_panel = GUIManager.Instance.CreateWoodpanel(
                parent: gui.m_container,
                anchorMin: new Vector2(1f, 1f),
                anchorMax: new Vector2(1f, 1f),
                position: Vector2.zero,
                width: Width,
                height: Height,
                draggable: false);

            s_panel.name = "RavenPost_Window";

            // Anchored with its top-left corner against the container panel's top-right one,
            // so it grows downwards from the same point the rest of the screen does.
            RectTransform rect = (RectTransform)s_panel.transform;
            // Pivot top-left against an anchor at top-right, so the left edge sits 12 units right
            // of the container and the two tops line up.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(12f, 0f);

            Transform root = s_panel.transform;

            s_title = AddText(root, "Raven Perch", -30f, 22, Gold, 36f);

            // Centres at -111, -37, 37 and 111 with width 70, which leaves a 4-unit gap between
            // neighbouring tabs on a panel 320 wide.
            s_sendTab = AddButton(root, "Send", new Vector2(-111f, -70f), 70f, () => SwitchTab(Tab.Send));
            s_mailTab = AddButton(root, "Mail", new Vector2(-37f, -70f), 70f, () => SwitchTab(Tab.Mail));
            s_perchTab = AddButton(root, "Perch", new Vector2(37f, -70f), 70f, () => SwitchTab(Tab.Perch));
            s_logTab = AddButton(root, "Log", new Vector2(111f, -70f), 70f, () => SwitchTab(Tab.Log));

            // All five views are full-panel children. Refresh turns exactly one of them on, so
            // building order only matters for draw order.
            BuildSendView();
            BuildMailView();
            BuildReadView();
            BuildPerchView();
            BuildLogView();

            // Hidden after building. In Tick, the activeSelf check that follows shows it on the
            // same call.
            s_panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Stretches to fill the panel with zero offsets. Children anchored at top-centre then
        /// measure their y downwards from the panel's top edge.
        /// </summary>
        private static GameObject AddView(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(s_panel.transform, false);

            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go;
        }

        private static void BuildSendView()
        {
            s_sendView = AddView("SendView");
            Transform root = s_sendView.transform;

            // Rows sit at -112, -146, …, -282. After the loop y is -316, and with the 6-unit gap
            // the arrows land at -322.
            float y = ListTop;
            for (int i = 0; i < RowsPerPage; i++)
            {
                // Copied so each lambda captures its own row number. A for loop shares one
                // variable across iterations, so capturing i would give every row the final value.
                int index = i;
                Button row = AddButton(root, "", new Vector2(0f, y), 280f, () => OnDestinationClicked(index), 30f);
                Text label = row.GetComponentInChildren<Text>();
                label.fontSize = 16;
                s_destRows.Add(row);
                s_destTexts.Add(label);
                y -= RowHeight;
            }
            y -= 6f;

            // The arrows only nudge the index. RefreshSend clamps it, so "<" on the first page
            // settles back at 0, and ">" past the end settles on the last page.
            s_destPrev = AddButton(root, "<", new Vector2(-108f, y), 70f, () => { s_destPageIndex--; Refresh(); });
            s_destNext = AddButton(root, ">", new Vector2(108f, y), 70f, () => { s_destPageIndex++; Refresh(); });
            s_destPage = AddText(root, "", y, 16, Plain, height: 30f);
            y -= 52f;

            // Wraps and is 66 tall so that the multi-line flight summary built in RefreshSend
            // fits.
            s_info = AddText(root, "", y, 16, Plain, height: 66f);
            s_info.horizontalOverflow = HorizontalWrapMode.Wrap;
            y -= 52f;

            s_noteLine = AddText(root, "", y, 14, Faded, RowHeight);
            y -= 40f;
            s_writeNote = AddButton(root, "Write note", new Vector2(-72f, y), 130f, OnWriteNoteClicked);
            // Empties the perch's draft and redraws. The button itself is only visible while a
            // draft exists.
            s_clearNote = AddButton(root, "Clear note", new Vector2(72f, y), 130f, () =>
            {
                if (s_perch) { s_perch.Draft = ""; Refresh(); }
            });
            y -= 42f;

            s_feed = AddButton(root, "Feed", new Vector2(-72f, y), 130f, OnFeedClicked);
            s_send = AddButton(root, "Send raven", new Vector2(72f, y), 130f, OnSendClicked);
        }

        private static void BuildMailView()
        {
            s_mailView = AddView("MailView");
            Transform root = s_mailView.transform;

            float y = ListTop;
            for (int i = 0; i < RowsPerPage; i++)
            {
                int index = i;
                // Same row layout as the destination list. Each click lambda captures its own
                // copied row index.
                Button row = AddButton(root, "", new Vector2(0f, y), 280f, () => OnLetterClicked(index), 30f);
                Text label = row.GetComponentInChildren<Text>();
                label.fontSize = 14;
                label.alignment = TextAnchor.MiddleLeft;
                RectTransform labelRect = (RectTransform)label.transform;
                // Only the left inset changes, to 10 units; the vertical offset is kept. This
                // keeps left-aligned text off the button edge.
                labelRect.offsetMin = new Vector2(10f, labelRect.offsetMin.y);
                s_mailRows.Add(row);
                s_mailTexts.Add(label);
                y -= RowHeight;
            }
            y -= 6f;

            s_mailPrev = AddButton(root, "<", new Vector2(-108f, y), 70f, () => { s_mailPageIndex--; Refresh(); });
            s_mailNext = AddButton(root, ">", new Vector2(108f, y), 70f, () => { s_mailPageIndex++; Refresh(); });
            s_mailPage = AddText(root, "", y, 16, Plain, height: 30f);
            y -= 60f;

            // Shown under the arrows whether or not they are visible. RefreshMail switches it
            // between an empty-mailbox hint and a click prompt.
            s_mailHint = AddText(root, "", y, 15, Faded, height: 60f);
        }

        private static void BuildReadView()
        {
            s_readView = AddView("ReadView");
            Transform root = s_readView.transform;

            s_readHeader = AddText(root, "", -130f, 17, Gold, height: 50f);
            // The body is 260 tall, and vertical truncation cuts off anything longer rather than
            // spilling over the buttons.
            s_readBody = AddText(root, "", -290f, 17, Plain, height: 260f);
            s_readBody.alignment = TextAnchor.UpperLeft;
            s_readBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            s_readBody.verticalOverflow = VerticalWrapMode.Truncate;

            float y = -470f;
            // Same x centres as the tab row. Back only drops the open letter so that Refresh
            // returns to the list.
            AddButton(root, "Back", new Vector2(-111f, y), 66f, () => { s_reading = -1; Refresh(); });
            AddButton(root, "Reply", new Vector2(-37f, y), 70f, OnReplyClicked);
            AddButton(root, "Keep", new Vector2(37f, y), 70f, OnKeepClicked);
            AddButton(root, "Delete", new Vector2(111f, y), 66f, OnDeleteClicked);
        }

        private static void BuildLogView()
        {
            s_logView = AddView("LogView");
            Transform root = s_logView.transform;

            // Seven rows 44 apart from -116 end at y = -424. The 4-unit gap puts the arrows at
            // -428.
            float y = -116f;
            for (int i = 0; i < LogRowsPerPage; i++)
            {
                Text line = AddText(root, "", y, 14, Plain, 42f);
                line.alignment = TextAnchor.MiddleLeft;
                line.horizontalOverflow = HorizontalWrapMode.Wrap;
                s_logTexts.Add(line);
                y -= LogRowHeight;
            }
            y -= 4f;

            s_logPrev = AddButton(root, "<", new Vector2(-108f, y), 70f, () => { s_logPageIndex--; Refresh(); });
            s_logNext = AddButton(root, ">", new Vector2(108f, y), 70f, () => { s_logPageIndex++; Refresh(); });
            s_logPage = AddText(root, "", y, 16, Plain, height: 30f);

            // Sits inside the row area. It only has text when there are no flights, which is
            // exactly when every row is blank.
            s_logHint = AddText(root, "", -192f, 15, Faded, height: 60f);
        }

        // The log lists the flights of this perch, newest first.
        private static void RefreshLog()
        {
            // Passes null when there is no perch or the perch has no ZNetView or ZDO.
            List<FlightRecord> flights = RavenHistory.Read(s_perch ? s_perch.GetComponent<ZNetView>()?.GetZDO() : null);
            flights.Reverse(); // stored oldest first, reads newest first

            // Ceiling division. For example, 15 flights give (15 + 6) / 7 = 3 pages. No flights
            // give 0, which Max lifts to 1 so that the clamp range [0, 0] is valid.
            int pages = Mathf.Max(1, (flights.Count + LogRowsPerPage - 1) / LogRowsPerPage);
            s_logPageIndex = Mathf.Clamp(s_logPageIndex, 0, pages - 1);

            double now = PostOffice.Now;
            for (int i = 0; i < LogRowsPerPage; i++)
            {
                // Page index 1, row 3 reads flight 7 + 3 = 10. Rows beyond the list are blanked
                // rather than hidden.
                int index = s_logPageIndex * LogRowsPerPage + i;
                s_logTexts[i].text = index < flights.Count ? RavenHistory.Describe(flights[index], now) : "";
            }

            // The arrows and the "n / m" counter only appear when there is more than one page.
            bool paged = pages > 1;
            s_logPrev.gameObject.SetActive(paged);
            s_logNext.gameObject.SetActive(paged);
            s_logPage.text = paged ? $"{s_logPageIndex + 1} / {pages}" : "";

            s_logHint.text = flights.Count == 0
                ? "No flights yet.\nRavens sent from and received\nat this perch will show here."
                : "";
        }

        private static void BuildPerchView()
        {
            s_perchView = AddView("PerchView");
            Transform root = s_perchView.transform;

            // Headers sit close above the lines under them so the eye reads them as a pair
            // rather than as a header floating over a line it doesn't belong to.
            s_tierHeader = AddText(root, "", -122f, 20, Gold, height: 30f);
            // Pairs with the header above it. RefreshPerch may add a second line of limits, which
            // is why it is 36 tall.
            s_tierStats = AddText(root, "", -154f, 13, Plain, height: 36f);
            s_perchMeals = AddText(root, "", -184f, 14, Plain, height: 26f);
            s_perchFeed = AddButton(root, "Feed", new Vector2(0f, -220f), 130f, OnFeedClicked);

            // Height 50 leaves room for the extra lines RefreshPerch puts under the next tier's
            // name.
            s_nextHeader = AddText(root, "", -282f, 16, Gold, height: 50f);
            float y = -322f;
            // Four cost lines at -322, -346, -370 and -394. Requirements past the fourth are not
            // shown but still count.
            for (int i = 0; i < CostLines; i++)
            {
                s_costLines.Add(AddText(root, "", y, 15, Plain, height: 24f));
                y -= 24f;
            }

            s_upgrade = AddButton(root, "Upgrade", new Vector2(0f, -470f), 160f, OnUpgradeClicked);
        }

        /// <summary>
        /// Every label is 280 wide and centred horizontally. y is measured from the parent's top,
        /// and height sets how much text fits before it overflows.
        /// </summary>
        private static Text AddText(Transform parent, string value, float y, int size, Color color, float height)
        {
            GameObject go = GUIManager.Instance.CreateText(
                text: value,
                parent: parent,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0f, y),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: size,
                color: color,
                outline: true,
                outlineColor: Color.black,
                width: 280f,
                height: height,
                addContentSizeFitter: false);

            Text text = go.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            // Turned off so that labels do not take clicks meant for buttons underneath them.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Anchored at the parent's top-centre like the labels. The listener is attached once here
        /// and lasts for the widget's life.
        /// </summary>
        private static Button AddButton(Transform parent, string label, Vector2 pos, float width, UnityEngine.Events.UnityAction onClick, float height = RowHeight)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                text: label,
                parent: parent,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: pos,
                width: width,
                height: height);

            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(onClick);
            return button;
        }

        private static void SetLabel(Button button, string label)
        {
            // Does nothing if the button has no Text child.
            Text text = button.GetComponentInChildren<Text>();
            if (text) text.text = label;
        }

        // ---------------------------------------------------------------- update

        private static float s_nextRefresh;

        // Asks the next newly opened perch to start on the send tab rather than on the
        // mailbox, even if it holds unread letters.
        public static void OpenOnSendTabNext()
        {
            // Tick reads this flag only when a perch different from s_perch opens, then clears it,
            // so it affects one opening only.
            s_openOnSendTab = true;
        }

        /// <summary>
        /// Call order matters: find the open perch, hide and forget it if none, build lazily, reset
        /// state on a new perch, show the panel, then redraw when the timer allows.
        /// </summary>
        public static void Tick()
        {
            RavenPerch perch = OpenPerch();

            if (!perch)
            {
                if (s_panel && s_panel.activeSelf)
                {
                    s_panel.SetActive(false);
                }
                // Forget the perch so reopening a chest starts fresh on its default tab.
                s_perch = null;
                return;
            }

            // Nothing is built until a perch is actually open. If Build fails, this Tick stops and
            // the next one retries.
            if (!s_panel && !Build())
            {
                return;
            }

            // A different perch, or the first after closing, starts on page 0 of every list with
            // no letter open.
            if (perch != s_perch)
            {
                s_perch = perch;
                s_destPageIndex = 0;
                s_mailPageIndex = 0;
                s_logPageIndex = 0;
                s_reading = -1;

                // A perch with unread letters opens on the mailbox, unless the caller asked
                // for the send tab.
                s_tab = s_openOnSendTab || perch.UnreadLetters <= 0 ? Tab.Send : Tab.Mail;
                // With 3 unread letters and no request it opens on Mail. With the request, or with
                // 0 unread, it opens on Send. The request is used up either way.
                s_openOnSendTab = false;
                // Zeroing the timer forces the Refresh below on this same call, so the new perch
                // never shows the old one's text.
                s_nextRefresh = 0f;
            }

            if (!s_panel.activeSelf)
            {
                s_panel.SetActive(true);
            }

            // Throttles redraws to one every half second, since Refresh sets the next due time.
            if (Time.time >= s_nextRefresh)
            {
                Refresh();
            }
        }

        // The perch behind the open container, if the inventory screen is showing one.
        private static RavenPerch OpenPerch()
        {
            InventoryGui gui = InventoryGui.instance;
            // Also returns null while PostOffice is inactive, which hides the window even on an
            // open perch.
            if (!gui || !InventoryGui.IsVisible() || !PostOffice.IsActive)
            {
                return null;
            }

            // The "as" cast yields null if the field holds something other than a Container. The
            // Unity check that follows also treats a destroyed container as missing.
            Container container = s_currentContainer.GetValue(gui) as Container;
            if (!container)
            {
                return null;
            }

            return container.GetComponent<RavenPerch>();
        }

        private static void Refresh()
        {
            // The timer is set before any early return. A click-driven Refresh therefore also
            // pushes the timed one back half a second.
            s_nextRefresh = Time.time + 0.5f;

            if (!s_perch)
            {
                return;
            }

            s_title.text = s_perch.PerchName;

            // The Mail tab shows the unread count, for example "Mail (2)", and drops it at zero.
            int unread = s_perch.UnreadLetters;
            SetTab(s_sendTab, "Send", Tab.Send);
            SetTab(s_mailTab, unread > 0 ? $"Mail ({unread})" : "Mail", Tab.Mail);
            SetTab(s_perchTab, "Perch", Tab.Perch);
            SetTab(s_logTab, "Log", Tab.Log);

            // Exactly one view is active for any tab. Mail uses s_reading to choose between the
            // list and the open letter.
            s_perchView.SetActive(s_tab == Tab.Perch);
            s_logView.SetActive(s_tab == Tab.Log);
            s_sendView.SetActive(s_tab == Tab.Send);
            s_mailView.SetActive(s_tab == Tab.Mail && s_reading < 0);
            s_readView.SetActive(s_tab == Tab.Mail && s_reading >= 0);

            // Only the visible view is filled. SwitchTab calls Refresh straight away, so a newly
            // shown view never displays stale text.
            if (s_tab == Tab.Send)
            {
                RefreshSend();
            }
            else if (s_tab == Tab.Perch)
            {
                RefreshPerch();
            }
            else if (s_tab == Tab.Log)
            {
                RefreshLog();
            }
            else if (s_reading >= 0)
            {
                RefreshRead();
            }
            else
            {
                RefreshMail();
            }
        }

        private static void SetTab(Button button, string label, Tab tab)
        {
            Text text = button.GetComponentInChildren<Text>();
            if (!text) return;

            text.text = label;
            // The font size is reset on every call along with the colour, so the active tab shows
            // in Gold and the others in Plain.
            text.color = s_tab == tab ? Gold : Plain;
            text.fontSize = 15;
        }

        private static void RefreshSend()
        {
            List<PerchInfo> all = s_perch.Destinations();
            // The selection is worked out against the same list that is drawn, so the marked row
            // matches what Send will use.
            PerchInfo selected = s_perch.SelectedDestination(all);

            // The list may run past a screenful, so it is shown a page at a time.
            int pages = Mathf.Max(1, (all.Count + RowsPerPage - 1) / RowsPerPage);
            // For example, 13 destinations make 3 pages, and an index of 5 left by the arrows is
            // clamped to 2.
            s_destPageIndex = Mathf.Clamp(s_destPageIndex, 0, pages - 1);

            for (int i = 0; i < RowsPerPage; i++)
            {
                // Page index 1, row 2 shows destination 6 + 2 = 8. Rows past the end are hidden.
                int index = s_destPageIndex * RowsPerPage + i;
                bool used = index < all.Count;

                s_destRows[i].gameObject.SetActive(used);
                if (!used)
                {
                    // None marks an unused row so a click on it does nothing in
                    // OnDestinationClicked.
                    s_destTargets[i] = ZDOID.None;
                    continue;
                }

                PerchInfo info = all[index];
                // Matched by Id. When nothing is selected, no row gets the "> " marker or the Gold
                // colour.
                bool chosen = selected != null && info.Id == selected.Id;

                s_destTargets[i] = info.Id;
                // Distance rides along in a smaller line after the name.
                s_destTexts[i].text = (chosen ? "> " : "") + info.Name +
                    $"  <size=13>({PostOffice.FormatDistance(s_perch.DistanceTo(info))})</size>";
                s_destTexts[i].color = chosen ? Gold : Plain;
            }

            bool paged = pages > 1;
            s_destPrev.gameObject.SetActive(paged);
            s_destNext.gameObject.SetActive(paged);
            s_destPage.text = paged ? $"{s_destPageIndex + 1} / {pages}" : "";

            // ------- what the flight will look like

            string draft = s_perch.Draft;
            bool writing = !string.IsNullOrEmpty(draft);
            // Holding means the perch's own chest has items in it. Writing means the draft is
            // non-empty. Together they decide which summary follows.
            bool holding = HasCargo();

            s_noteLine.text = writing ? "Note: \"" + RavenMail.Preview(draft, 34) + "\"" : "No note attached";
            s_noteLine.color = writing ? Plain : Faded;
            SetLabel(s_writeNote, writing ? "Edit note" : "Write note");
            // Clear note is only offered when there is a draft to clear.
            s_clearNote.gameObject.SetActive(writing);

            float weight = s_perch.CargoWeight;
            // The Feed button here follows the UseFood setting, the same as on the perch tab.
            s_feed.gameObject.SetActive(Plugin.UseFood.Value);

            // The meals status is only worth showing when food is in use and there is cargo,
            // because a letter alone needs no meal.
            string mealsLine = Plugin.UseFood.Value && holding ? "\n<size=14>" + s_perch.MealsStatus + "</size>" : "";

            // With no destination the summary becomes a prompt and sending is disabled. Weight and
            // flights are not shown.
            if (selected == null)
            {
                s_info.text = "Build another Raven Perch\nto send to.";
                s_send.interactable = false;
                return;
            }

            bool limited = RavenPerch.FlightsLimited;
            // Without a flight limit FlightsLeft is ignored, so the perch is never out of flights.
            bool outOfFlights = limited && s_perch.FlightsLeft <= 0;
            // Becomes a small extra line only when flights are limited. Otherwise it is empty and
            // adds nothing.
            string flightsLine = limited ? "\n<size=14>" + s_perch.FlightsStatus + "</size>" : "";

            // A letter with nothing else in it takes no meal, and only counts against the
            // flight allowance when the setting says so.
            if (!holding && writing)
            {
                // For example, with the setting on and no flights left, the letter-only path
                // disables Send. With the setting off, flights are neither shown nor checked.
                bool counts = Plugin.LettersCountAsFlights.Value;
                float secs = s_perch.LetterSecondsTo(selected);
                s_info.text = "Letter to " + selected.Name + ": " + PostOffice.FormatDuration(secs) +
                              "\n<size=13>A letter alone needs no meal</size>" + (counts ? flightsLine : "");
                // Nothing else blocks a letter on its own: not weight, meals or the raven refusing
                // to fly.
                s_send.interactable = !(counts && outOfFlights);
                return;
            }

            bool tooHeavy = s_perch.TooHeavy(weight);

            // The format "0.#" shows at most one decimal, so 12.0 prints as "12" and 7.5 as "7.5".
            string verdict = s_perch.WeightLimited
                ? $"Cargo weight {weight:0.#} / {s_perch.MaxCargoWeight:0.#}"
                // No limit to carry too much against, so only say what it weighs.
                : $"Cargo weight {weight:0.#}";

            // Rich-text colour wraps the whole verdict so that the weight figure turns red as
            // well.
            if (tooHeavy)
            {
                verdict = "<color=#ff6060>" + verdict + " - too heavy</color>";
            }

            // In the enable check below, nothing to send (no cargo and no note) disables the
            // button. Once there is cargo, a refusing raven, too much weight or no flights left
            // disables it. A note alone never gets this far.
            float seconds = s_perch.FlightSecondsTo(selected);
            s_info.text = "To " + selected.Name + ": " + PostOffice.FormatDuration(seconds) +
                          "\n<size=13>" + verdict + "</size>" + mealsLine + flightsLine;

            // Cargo is blocked when the raven refuses to fly, it is too heavy, or the perch
            // has no flights left.
            s_send.interactable = (holding || writing) &&
                                  (!holding || !(s_perch.RefusesToFly || tooHeavy || outOfFlights));
        }

        // Letters are stored oldest first, so newest first is the reverse order.
        private static List<int> MailOrder(List<Letter> letters)
        {
            // Returns Mailbox indexes rather than letters, so a click can act on the right stored
            // entry. For example, 3 letters give [2, 1, 0].
            var order = new List<int>();
            for (int i = letters.Count - 1; i >= 0; i--)
            {
                order.Add(i);
            }
            return order;
        }

        private static void RefreshMail()
        {
            List<Letter> letters = s_perch.Mailbox;
            List<int> order = MailOrder(letters);

            int pages = Mathf.Max(1, (order.Count + RowsPerPage - 1) / RowsPerPage);
            s_mailPageIndex = Mathf.Clamp(s_mailPageIndex, 0, pages - 1);

            for (int i = 0; i < RowsPerPage; i++)
            {
                // slot is the position in newest-first order, and order[slot] is the Mailbox
                // index. With 8 letters, page index 1, row 0 gives slot 6, which is Mailbox index
                // 1.
                int slot = s_mailPageIndex * RowsPerPage + i;
                bool used = slot < order.Count;

                s_mailRows[i].gameObject.SetActive(used);
                if (!used)
                {
                    s_mailTargets[i] = -1;
                    continue;
                }

                Letter letter = letters[order[slot]];
                s_mailTargets[i] = order[slot];

                // Unread letters get a gold dot. Read ones get three spaces in its place to keep
                // names roughly in line.
                string unopened = letter.Read ? "   " : "<color=#ffd45a>●</color> ";
                s_mailTexts[i].text = $"{unopened}{letter.From} <size=12>Day {RavenMail.Day(letter.SentAt)}</size>  " +
                                      "<size=13>" + RavenMail.Preview(letter.Text, 18) + "</size>";
                s_mailTexts[i].color = letter.Read ? Faded : Plain;
            }

            bool paged = pages > 1;
            s_mailPrev.gameObject.SetActive(paged);
            s_mailNext.gameObject.SetActive(paged);
            s_mailPage.text = paged ? $"{s_mailPageIndex + 1} / {pages}" : "";

            // Shown whether or not letters exist. It switches between an empty-mailbox hint and a
            // prompt to click.
            s_mailHint.text = order.Count == 0
                ? "No letters yet.\nWrite one from the Send tab."
                : "Click a letter to read it.";
        }

        private static void RefreshRead()
        {
            List<Letter> letters = s_perch.Mailbox;
            // Only the upper bound needs checking, because Refresh calls this only when s_reading
            // is zero or more.
            if (s_reading >= letters.Count)
            {
                // Deleted or kept from elsewhere while open.
                s_reading = -1;
                // With s_reading now -1, this nested Refresh goes to the list view, so it cannot
                // loop.
                Refresh();
                return;
            }

            Letter letter = letters[s_reading];
            // When a player name is present it is added in brackets after the perch name.
            string from = string.IsNullOrEmpty(letter.FromPlayer) ? letter.From : $"{letter.From} ({letter.FromPlayer})";

            s_readHeader.text = $"From {from}\n<size=14>Day {RavenMail.Day(letter.SentAt)}</size>";
            s_readBody.text = letter.Text;
        }

        private static void RefreshPerch()
        {
            PerchTier tier = s_perch.Tier;
            // A missing name shows as an empty header.
            s_tierHeader.text = tier.Name ?? "";

            // LimitsLine returns an empty string for a tier without limits, and then no second
            // line is added.
            string tierLimits = LimitsLine(tier);
            s_tierStats.text =
                $"{tier.Biome} - cargo {tier.CargoWidth}x{tier.CargoHeight}, " +
                $"speed {RavenFood.FormatSpeed(tier.SpeedMultiplier)}" +
                (tierLimits.Length > 0 ? "\n" + tierLimits : "");

            bool meals = Plugin.UseFood.Value;
            s_perchMeals.text = meals ? s_perch.MealsStatus : "";
            s_perchFeed.gameObject.SetActive(meals);

            PerchTier next = s_perch.NextTier;
            // No next tier means fully upgraded. The cost lines are blanked and the Upgrade button
            // is hidden.
            if (next == null)
            {
                s_nextHeader.text = "Fully upgraded";
                foreach (Text line in s_costLines)
                {
                    line.text = "";
                }
                s_upgrade.gameObject.SetActive(false);
                return;
            }

            string nextLimits = LimitsLine(next);
            s_nextHeader.text =
                $"Next: {next.Name}\n<size=13>{next.Biome} - cargo {next.CargoWidth}x{next.CargoHeight}, " +
                $"speed {RavenFood.FormatSpeed(next.SpeedMultiplier)}</size>" +
                (nextLimits.Length > 0 ? "\n<size=12>" + nextLimits + "</size>" : "");

            List<KeyValuePair<string, int>> cost = next.Requirements();
            Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            // Starts false for an empty cost list or a missing inventory. A tier with no
            // requirements therefore leaves Upgrade disabled.
            bool canAfford = cost.Count > 0 && inventory != null;
            for (int i = 0; i < CostLines; i++)
            {
                if (i >= cost.Count)
                {
                    s_costLines[i].text = "";
                    continue;
                }

                // A requirement naming an unknown item shows in red and keeps the upgrade
                // disabled.
                ItemDrop.ItemData item = PerchTiers.ItemData(cost[i].Key);
                if (item == null)
                {
                    s_costLines[i].text = $"<color=#ff6060>{cost[i].Key} (not in this game)</color>";
                    canAfford = false;
                    continue;
                }

                // Counts by the item's shared name and compares the count with the required
                // amount. Each line is green when there is enough and orange-red when there is
                // not.
                int have = inventory != null ? inventory.CountItems(item.m_shared.m_name) : 0;
                bool enough = have >= cost[i].Value;
                canAfford &= enough;

                string color = enough ? "#9be07a" : "#ff8060";
                s_costLines[i].text = $"<color={color}>{PerchTiers.DisplayName(cost[i].Key)}  {have}/{cost[i].Value}</color>";
            }
            // Requirements past the shown lines count as well, so one the player lacks keeps it off.
            for (int i = CostLines; i < cost.Count; i++)
            {
                ItemDrop.ItemData item = PerchTiers.ItemData(cost[i].Key);
                // If the inventory is null, canAfford is already false and && stops before
                // CountItems. An unknown item is also caught before the inventory is asked.
                canAfford = canAfford && item != null && inventory.CountItems(item.m_shared.m_name) >= cost[i].Value;
            }
            // The button is shown for any tier that has a next step. Only its interactable state
            // depends on cost.
            s_upgrade.gameObject.SetActive(true);
            s_upgrade.interactable = canAfford;
        }

        // What limits a tier, in one line. A tier with neither limit says nothing at all.
        private static string LimitsLine(PerchTier tier)
        {
            List<string> parts = new List<string>();

            // A limit of zero or less counts as no limit and adds nothing.
            if (tier.CargoWeightLimit > 0f)
            {
                parts.Add($"max {tier.CargoWeightLimit:0.#} wt");
            }

            if (tier.FlightLimit > 0)
            {
                // A setting below 1 is treated as 1 day. For example, limits of 50 and 3 with 2
                // days give "max 50 wt · 3 flights per 2 days".
                int days = Mathf.Max(1, Plugin.PeriodDays.Value);
                // "per 1 days" reads wrong, so a single day is named plainly.
                string window = days == 1 ? "per day" : $"per {days} days";
                parts.Add($"{tier.FlightLimit} flight{(tier.FlightLimit == 1 ? "" : "s")} {window}");
            }

            // The result is empty when neither limit applies, which callers test with Length.
            return string.Join(" · ", parts);
        }

        private static void OnUpgradeClicked()
        {
            // Needs both a perch and a local player. The upgrade itself is left to the perch, and
            // the redraw shows the new tier and costs.
            if (s_perch && Player.m_localPlayer)
            {
                s_perch.Upgrade(Player.m_localPlayer);
                Refresh();
            }
        }

        // ------------------------------------------------------------- callbacks

        private static void SwitchTab(Tab tab)
        {
            // Dropping the open letter means that leaving Mail and coming back lands on the list
            // rather than on the old letter.
            s_tab = tab;
            s_reading = -1;
            Refresh();
        }

        private static bool HasCargo()
        {
            // Cargo means any item in the perch's own container. A perch with no Container or
            // inventory counts as empty.
            Container container = s_perch ? s_perch.GetComponent<Container>() : null;
            return container && container.GetInventory() != null && container.GetInventory().NrOfItems() > 0;
        }

        private static void OnDestinationClicked(int row)
        {
            // None marks an unused row, so clicks on it are ignored.
            if (s_perch && s_destTargets[row] != ZDOID.None)
            {
                s_perch.Select(s_destTargets[row]);
                Refresh();
            }
        }

        private static void OnWriteNoteClicked()
        {
            if (!s_perch) return;

            // Titled for who it's going to, so the player is writing to a known address.
            PerchInfo to = s_perch.SelectedDestination(s_perch.Destinations());
            // Falls back to a generic title when no destination is selected.
            string title = to != null ? "Note to " + to.Name : "Write a note";

            // No Refresh here. The draft set through the note window shows on the next redraw.
            NoteWriter.Open(s_perch, title);
        }

        private static void OnFeedClicked()
        {
            if (s_perch && Player.m_localPlayer)
            {
                // The perch chooses the food. The redraw updates the meals line and the Send
                // button.
                s_perch.FeedBest(Player.m_localPlayer);
                Refresh();
            }
        }

        private static void OnSendClicked()
        {
            if (s_perch && Player.m_localPlayer)
            {
                // The redraw straight after sending shows the emptied cargo and any change in
                // flights.
                s_perch.Send(Player.m_localPlayer);
                Refresh();
            }
        }

        private static void OnLetterClicked(int row)
        {
            // A row marked -1 is unused and ignored.
            if (!s_perch || s_mailTargets[row] < 0) return;

            s_reading = s_mailTargets[row];
            // The perch is told with the real Mailbox index. Refresh then shows the read view
            // because s_reading is now zero or more.
            s_perch.OpenLetter(s_reading);
            Refresh();
        }

        // Answers the open letter: switches to the send tab, points it back at whoever wrote
        // and opens the note window titled to match.
        private static void OnReplyClicked()
        {
            if (!s_perch || s_reading < 0) return;

            List<Letter> letters = s_perch.Mailbox;
            // Guards against a Mailbox that has shrunk since the letter was opened.
            if (s_reading >= letters.Count) return;

            Letter letter = letters[s_reading];
            PerchInfo sender = RavenMail.FindSender(letter);

            if (sender == null)
            {
                // The sending perch can no longer be found.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Can't find the perch \"" + letter.From + "\" any more");
                return;
            }

            // Selects the sender as the destination before the note window opens, so a Send
            // afterwards goes back to it.
            s_perch.Select(sender.Id);

            // The tab changes without a Refresh here. The next timed redraw shows the send tab
            // with the sender selected.
            s_tab = Tab.Send;
            s_reading = -1;
            NoteWriter.Open(s_perch, "Reply to " + letter.From);
        }

        // Gives the player a copy of the open letter to carry.
        private static void OnKeepClicked()
        {
            if (!s_perch || s_reading < 0 || !Player.m_localPlayer) return;

            List<Letter> letters = s_perch.Mailbox;
            // Gives nothing if the letter index is no longer in the Mailbox.
            if (s_reading < letters.Count)
            {
                LetterItem.GiveCopy(Player.m_localPlayer, letters[s_reading]);
            }
        }

        private static void OnDeleteClicked()
        {
            if (!s_perch || s_reading < 0) return;

            // Deletes by Mailbox index, then returns to the list. The mail page is clamped again
            // if the list got shorter.
            s_perch.DeleteLetter(s_reading);
            s_reading = -1;
            Refresh();
        }
    }
}
