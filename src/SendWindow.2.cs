/*
 * Shows a tabbed panel beside the inventory screen while the open container carries a RavenPerch,
 * and hides it otherwise. Tick drives everything: each call finds the open perch by reading a
 * private InventoryGui field through reflection, builds the panel on first use, and resets paging,
 * tab and reading state when a different perch is opened. It then calls Refresh at most every half
 * second, though button handlers call it at once. Refresh turns on one of four child views (send,
 * mail list, single letter, perch) from s_tab and s_reading and fills it from the perch. The row
 * buttons are created once per page slot; each refresh records in s_destTargets or s_mailTargets
 * what every slot currently points at, so a click turns a row number into a destination id or a
 * mailbox index.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RavenPost;

// A window built from Jotunn GUI that opens beside the inventory menu when that menu has a
// raven perch open: there a player sends a raven, reads the letters that came in, or tends
// the perch. It sits just right of Valheim's container panel.
//
// It is built once and simply switched on and off while the inventory menu is open.
internal static class SendWindow
{
    /// <summary>
    /// Refresh picks the view from this; Mail covers both the letter list and a single open letter,
    /// told apart by s_reading.
    /// </summary>
    private enum Tab { Send, Mail, Perch }

    /// <summary>
    /// Paging divides by this: 13 destinations give (13 + 5) / 6 = 3 pages.
    /// </summary>
    private const int RowsPerPage = 6;
    private const float Width = 320f;
    private const float Height = 560f;
    private const float RowHeight = 34f;
    /// <summary>
    /// Offset from the panel's top for the first list row; each further row sits RowHeight lower,
    /// so the sixth lands at -112 - 5 * 34 = -282.
    /// </summary>
    private const float ListTop = -112f;

    /// <summary>
    /// OpenPerch reads the inventory menu's current container through this handle on every Tick.
    /// </summary>
    private static readonly FieldInfo s_currentContainer =
        AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

    private static GameObject s_panel;
    private static Text s_title;
    private static Button s_sendTab;
    private static Button s_mailTab;
    private static Button s_perchTab;

    // The perch tab's cost list always holds this many lines.
    private const int CostLines = 4;

    private static GameObject s_perchView;
    private static Text s_tierHeader;
    private static Text s_tierStats;
    private static Text s_perchMeals;
    private static Button s_perchFeed;
    private static Text s_nextHeader;
    private static readonly List<Text> s_costLines = new List<Text>();
    private static Button s_upgrade;

    private static GameObject s_sendView;
    private static readonly List<Button> s_destRows = new List<Button>();
    private static readonly List<Text> s_destTexts = new List<Text>();
    /// <summary>
    /// Filled by RefreshSend for each row slot; ZDOID.None marks a hidden row so
    /// OnDestinationClicked ignores clicks on it.
    /// </summary>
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
    /// Real Mailbox index behind each visible mail row, or -1 for a hidden row.
    /// </summary>
    private static readonly int[] s_mailTargets = new int[RowsPerPage];
    private static Button s_mailPrev;
    private static Button s_mailNext;
    private static Text s_mailPage;
    private static Text s_mailHint;

    private static GameObject s_readView;
    private static Text s_readHeader;
    private static Text s_readBody;

    /// <summary>
    /// The perch the window is showing; Tick compares it with the open perch to detect a fresh
    /// opening, and it is null while the window is closed.
    /// </summary>
    private static RavenPerch s_perch;
    private static int s_destPageIndex;
    private static int s_mailPageIndex;
    private static Tab s_tab = Tab.Send;
    /// <summary>
    /// Mailbox index of the letter being read; -1 means the Mail tab shows the list instead.
    /// </summary>
    private static int s_reading = -1;
    /// <summary>
    /// Time.time at which Tick refreshes next; Refresh pushes it half a second ahead, and a fresh
    /// opening zeroes it so the first Tick refreshes at once.
    /// </summary>
    private static float s_nextRefresh;
    /// <summary>
    /// Read and cleared only when Tick sees a new perch, so it affects exactly one opening.
    /// </summary>
    private static bool s_openOnSendTab;

    // The next opening starts on the Send tab, even with unread letters waiting.
    public static void OpenOnSendTabNext() => s_openOnSendTab = true;

    private static readonly Color Gold = new Color(1.00f, 0.83f, 0.35f);
    private static readonly Color Plain = new Color(0.90f, 0.90f, 0.85f);
    private static readonly Color Faded = new Color(0.65f, 0.63f, 0.60f);

    /// <summary>
    /// Meant to run repeatedly; it shows or hides the panel to follow the inventory menu and keeps
    /// its contents current.
    /// </summary>
    public static void Tick()
    {
        RavenPerch perch = OpenPerch();
        if (perch == null)
        {
            if (s_panel != null && s_panel.activeSelf)
            {
                s_panel.SetActive(false);
            }
            // Forgetting the perch makes reopening the same one count as a fresh opening, which
            // resets pages and the starting tab.
            s_perch = null;
            return;
        }

        // Build fails without touching s_panel when the game or Jotunn GUI isn't ready, so a later
        // Tick simply tries again.
        if (s_panel == null && !Build())
        {
            return;
        }

        // A different perch than last time: start both lists on their first page and leave any
        // open letter.
        if (perch != s_perch)
        {
            s_perch = perch;
            s_destPageIndex = 0;
            s_mailPageIndex = 0;
            s_reading = -1;
            // A fresh opening shows the mail when unread letters wait, unless asked to
            // start on the Send tab.
            bool resume = !s_openOnSendTab && perch.UnreadLetters > 0;
            s_tab = resume ? Tab.Mail : Tab.Send;
            s_openOnSendTab = false;
            s_nextRefresh = 0f;
        }

        if (!s_panel.activeSelf)
        {
            s_panel.SetActive(true);
        }

        // Without a button press the view still updates every half second, so changes to the perch
        // show while the window stays open.
        if (Time.time >= s_nextRefresh)
        {
            Refresh();
        }
    }

    // The perch whose inventory container the menu has open, if that's what it is.
    private static RavenPerch OpenPerch()
    {
        InventoryGui gui = InventoryGui.instance;
        // Null here keeps the window hidden whenever the menu is closed or the post office is off.
        if (gui == null || !InventoryGui.IsVisible() || !PostOffice.IsActive)
        {
            return null;
        }
        Container container = s_currentContainer.GetValue(gui) as Container;
        if (container == null)
        {
            return null;
        }
        // A container without a RavenPerch component gives null, so ordinary chests never show the
        // window.
        return container.GetComponent<RavenPerch>();
    }

    private static bool Build()
    {
        // The panel hangs off the container panel, so building waits until that exists.
        if (InventoryGui.instance is not { m_container: not null } gui)
        {
            return false;
        }
        var gui2 = GUIManager.Instance;
        if (gui2 == null || gui2.AveriaSerifBold == null)
        {
            return false;
        }

        // Build can run again if the old panel is gone; without clearing, the row lists would grow
        // past RowsPerPage and stop matching the slot indices used by refresh.
        s_destRows.Clear(); s_destTexts.Clear();
        s_mailRows.Clear(); s_mailTexts.Clear();
        s_costLines.Clear();
        // Forces the next Tick to treat the open perch as new and reset the view state.
        s_perch = null;

        // Anchored at the container panel's top-right corner; with its pivot at its own top-left
        // and an x offset of 12, the window's left edge sits 12 units past that panel.
        s_panel = gui2.CreateWoodpanel(gui.m_container, new Vector2(1f, 1f), new Vector2(1f, 1f),
            Vector2.zero, Width, Height);
        s_panel.name = "RavenPost_Window";
        var rect = (RectTransform)s_panel.transform;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(12f, 0f);

        Transform t = s_panel.transform;
        s_title = AddText(t, "Raven Perch", -30f, 22, Gold, 36f);

        s_sendTab = AddButton(t, "Send", new Vector2(-98f, -70f), 90f, () => SwitchTab(Tab.Send));
        s_mailTab = AddButton(t, "Mail", new Vector2(0f, -70f), 90f, () => SwitchTab(Tab.Mail));
        s_perchTab = AddButton(t, "Perch", new Vector2(98f, -70f), 90f, () => SwitchTab(Tab.Perch));

        BuildSendView();
        BuildMailView();
        BuildReadView();
        BuildPerchView();

        // Stays hidden until Tick has picked the tab and switched it on.
        s_panel.SetActive(false);
        return true;
    }

    // Each tab is its own view, anchored to the same panel: one switches them on and off,
    // so none of them needs coordinates relative to the others.
    private static GameObject AddView(string name)
    {
        // Stretched to fill the panel with zero offsets, so every view uses the panel's own
        // top-centred coordinates.
        var view = new GameObject(name, typeof(RectTransform));
        view.transform.SetParent(s_panel.transform, false);
        var rect = (RectTransform)view.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return view;
    }

    private static void BuildSendView()
    {
        s_sendView = AddView("SendView");
        Transform t = s_sendView.transform;

        float y = ListTop;
        for (int i = 0; i < RowsPerPage; i++)
        {
            // A fresh copy per pass is needed: the lambda would otherwise capture the shared loop
            // variable and every row would report RowsPerPage.
            int row = i;
            Button b = AddButton(t, "", new Vector2(0f, y), 280f, () => OnDestinationClicked(row), 30f);
            Text label = b.GetComponentInChildren<Text>();
            label.fontSize = 16;
            s_destRows.Add(b);
            s_destTexts.Add(label);
            y -= RowHeight;
        }

        y -= 6f;
        // The page index may step past either end here; RefreshSend clamps it back into range.
        s_destPrev = AddButton(t, "<", new Vector2(-110f, y), 50f, () => { s_destPageIndex--; Refresh(); });
        s_destNext = AddButton(t, ">", new Vector2(110f, y), 50f, () => { s_destPageIndex++; Refresh(); });
        s_destPage = AddText(t, "", y, 16, Plain, 30f);

        y -= 52f;
        s_info = AddText(t, "", y, 16, Plain, 66f);
        s_info.horizontalOverflow = HorizontalWrapMode.Wrap;

        y -= 52f;
        s_noteLine = AddText(t, "", y, 14, Faded, RowHeight);
        y -= 40f;
        s_writeNote = AddButton(t, "Write note", new Vector2(-72f, y), 130f, OnWriteNoteClicked);
        s_clearNote = AddButton(t, "Clear note", new Vector2(72f, y), 130f, () =>
        {
            // An empty draft is what RefreshSend reads as no note, hiding this button and
            // relabelling Write note.
            if (s_perch != null) { s_perch.Draft = ""; Refresh(); }
        });

        y -= 42f;
        s_feed = AddButton(t, "Feed", new Vector2(-72f, y), 130f, OnFeedClicked);
        s_send = AddButton(t, "Send raven", new Vector2(72f, y), 130f, OnSendClicked);
    }

    private static void BuildMailView()
    {
        s_mailView = AddView("MailView");
        Transform t = s_mailView.transform;

        float y = ListTop;
        for (int i = 0; i < RowsPerPage; i++)
        {
            int row = i;
            Button b = AddButton(t, "", new Vector2(0f, y), 280f, () => OnLetterClicked(row), 30f);
            Text label = b.GetComponentInChildren<Text>();
            label.fontSize = 14;
            label.alignment = TextAnchor.MiddleLeft;
            var r = (RectTransform)label.transform;
            // Mail labels are left-aligned, so a 10-unit left inset keeps the unread dot off the
            // button's edge.
            r.offsetMin = new Vector2(10f, r.offsetMin.y);
            s_mailRows.Add(b);
            s_mailTexts.Add(label);
            y -= RowHeight;
        }

        y -= 6f;
        s_mailPrev = AddButton(t, "<", new Vector2(-110f, y), 50f, () => { s_mailPageIndex--; Refresh(); });
        s_mailNext = AddButton(t, ">", new Vector2(110f, y), 50f, () => { s_mailPageIndex++; Refresh(); });
        s_mailPage = AddText(t, "", y, 16, Plain, 30f);

        y -= 60f;
        s_mailHint = AddText(t, "", y, 15, Faded, 60f);
    }

    private static void BuildReadView()
    {
        s_readView = AddView("ReadView");
        Transform t = s_readView.transform;

        s_readHeader = AddText(t, "", -130f, 17, Gold, 50f);
        // Truncate drops body lines that don't fit the 260-unit box rather than letting them spill
        // downward.
        s_readBody = AddText(t, "", -290f, 17, Plain, 260f);
        s_readBody.alignment = TextAnchor.UpperLeft;
        s_readBody.horizontalOverflow = HorizontalWrapMode.Wrap;
        s_readBody.verticalOverflow = VerticalWrapMode.Truncate;

        float y = -470f;
        // Back only leaves the letter; the Mail tab stays selected, so Refresh falls back to the
        // list.
        AddButton(t, "Back", new Vector2(-111f, y), 66f, () => { s_reading = -1; Refresh(); });
        AddButton(t, "Reply", new Vector2(-37f, y), 70f, OnReplyClicked);
        AddButton(t, "Keep", new Vector2(37f, y), 70f, OnKeepClicked);
        AddButton(t, "Delete", new Vector2(111f, y), 66f, OnDeleteClicked);
    }

    // The perch's tier and meals, with the next tier's price under it.
    private static void BuildPerchView()
    {
        s_perchView = AddView("PerchView");
        Transform t = s_perchView.transform;

        s_tierHeader = AddText(t, "", -122f, 20, Gold, 30f);
        s_tierStats = AddText(t, "", -152f, 13, Plain, 26f);
        s_perchMeals = AddText(t, "", -184f, 14, Plain, 26f);
        s_perchFeed = AddButton(t, "Feed", new Vector2(0f, -220f), 130f, OnFeedClicked);

        s_nextHeader = AddText(t, "", -282f, 16, Gold, 50f);
        float y = -322f;
        // Four fixed lines, 24 apart from -322: -322, -346, -370, -394.
        for (int i = 0; i < CostLines; i++)
        {
            s_costLines.Add(AddText(t, "", y, 15, Plain, 24f));
            y -= 24f;
        }

        s_upgrade = AddButton(t, "Upgrade", new Vector2(0f, -470f), 160f, OnUpgradeClicked);
    }

    private static Text AddText(Transform parent, string value, float y, int size, Color color, float height)
    {
        // Every label gets the same fixed 280-unit width, with only its height varying, and is
        // recentred afterwards.
        var text = GUIManager.Instance.CreateText(
            value, parent,
            new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y),
            GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, 280f, height, false);
        var component = text.GetComponent<Text>();
        component.alignment = TextAnchor.MiddleCenter;
        return component;
    }

    private static Button AddButton(Transform parent, string label, Vector2 pos, float width, UnityEngine.Events.UnityAction onClick, float height = RowHeight)
    {
        // Buttons default to RowHeight tall; the list rows pass 30 to leave a gap within each
        // 34-unit step.
        var obj = GUIManager.Instance.CreateButton(label, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, width, height);
        var button = obj.GetComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    private static void Refresh()
    {
        // Set before the null check, so even an empty refresh postpones the next timed one.
        s_nextRefresh = Time.time + 0.5f;
        if (s_perch == null)
        {
            return;
        }

        s_title.text = s_perch.PerchName;
        int unread = s_perch.UnreadLetters;
        SetLabel(s_sendTab, s_tab == Tab.Send ? "> Send" : "Send");
        // For example, the active Mail tab with three unread letters reads "> Mail (3)".
        SetLabel(s_mailTab, (s_tab == Tab.Mail ? "> " : "") + (unread > 0 ? $"Mail ({unread})" : "Mail"));
        SetLabel(s_perchTab, s_tab == Tab.Perch ? "> Perch" : "Perch");

        s_perchView.SetActive(s_tab == Tab.Perch);
        s_sendView.SetActive(s_tab == Tab.Send);
        // The mail list and the letter view share the Mail tab; s_reading decides which one is on.
        s_mailView.SetActive(s_tab == Tab.Mail && s_reading < 0);
        s_readView.SetActive(s_tab == Tab.Mail && s_reading >= 0);

        if (s_tab == Tab.Send)
        {
            RefreshSend();
        }
        else if (s_tab == Tab.Perch)
        {
            RefreshPerch();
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

    private static void SetLabel(Button button, string label)
    {
        Text text = button.GetComponentInChildren<Text>();
        if (text != null)
        {
            text.text = label;
        }
    }

    private static void RefreshSend()
    {
        // SelectedDestination chooses from the same list, so the highlighted row and the info text
        // agree.
        List<PerchInfo> others = s_perch.Destinations();
        PerchInfo destination = s_perch.SelectedDestination(others);

        // Never fewer than one page: zero destinations still give page 1, and seven give (7 + 5) /
        // 6 = 2.
        int pages = Mathf.Max(1, (others.Count + RowsPerPage - 1) / RowsPerPage);
        // Clamping absorbs the prev and next buttons stepping off either end and a list that
        // shrank since the last page change.
        s_destPageIndex = Mathf.Clamp(s_destPageIndex, 0, pages - 1);

        for (int row = 0; row < RowsPerPage; row++)
        {
            // Page 1, row 2 maps to destination index 1 * 6 + 2 = 8.
            int index = s_destPageIndex * RowsPerPage + row;
            bool shown = index < others.Count;
            s_destRows[row].gameObject.SetActive(shown);
            if (!shown)
            {
                s_destTargets[row] = ZDOID.None;
                continue;
            }

            PerchInfo info = others[index];
            bool selected = destination != null && info.Id == destination.Id;
            s_destTargets[row] = info.Id;
            // The distance is set smaller through a rich-text size tag after the name.
            s_destTexts[row].text = (selected ? "> " : "") +
                                    info.Name + $"  <size=13>({PostOffice.FormatDistance(s_perch.DistanceTo(info))})</size>";
            s_destTexts[row].color = selected ? Gold : Plain;
        }

        bool paged = pages > 1;
        s_destPrev.gameObject.SetActive(paged);
        s_destNext.gameObject.SetActive(paged);
        s_destPage.text = paged ? $"{s_destPageIndex + 1} / {pages}" : "";

        string note = s_perch.Draft;
        bool hasNote = !string.IsNullOrEmpty(note);
        bool hasCargo = HasCargo();

        s_noteLine.text = hasNote ? $"Note: \"{RavenMail.Preview(note, 34)}\"" : "No note attached";
        s_noteLine.color = hasNote ? Plain : Faded;
        SetLabel(s_writeNote, hasNote ? "Edit note" : "Write note");
        s_clearNote.gameObject.SetActive(hasNote);

        float weight = s_perch.CargoWeight;
        s_feed.gameObject.SetActive(Plugin.UseFood.Value);
        // The meal status appears only when food is switched on and something is actually loaded.
        string mealsLine = Plugin.UseFood.Value && hasCargo ? "\n<size=14>" + s_perch.MealsStatus + "</size>" : "";

        bool watchFlights = RavenPerch.FlightsLimited;
        // Running out of flights can only block sending when flights are limited at all.
        bool outOfFlights = watchFlights && s_perch.FlightsLeft <= 0;
        string flightsLine = watchFlights ? "\n<size=14>" + s_perch.FlightsStatus + "</size>" : "";

        // With no other perch there is nothing to address, so sending stays off.
        if (destination == null)
        {
            s_info.text = "Build another Raven Perch\nto send to.";
            s_send.interactable = false;
        }
        else if (!hasCargo && hasNote)
        {
            // Letters use up flights only when the settings say so.
            bool watch = Plugin.LettersCountAsFlights.Value;
            float letterSeconds = s_perch.LetterSecondsTo(destination);
            s_info.text = $"Letter to {destination.Name}: {PostOffice.FormatDuration(letterSeconds)}" +
                          $"\n<size=13>A letter alone needs no meal</size>" +
                          (watch ? flightsLine : "");
            s_send.interactable = !(watch && outOfFlights);
        }
        else
        {
            // This branch covers any loaded cargo, with or without a note; the both-empty case
            // lands here too and is switched off below.
            bool tooHeavy = s_perch.TooHeavy(weight);
            string unit = s_perch.WeightLimited
                ? $"Cargo weight {weight:0.#} / {s_perch.MaxCargoWeight:0.#}"
                : $"Cargo weight {weight:0.#}";
            if (tooHeavy)
            {
                // The red colour tag wraps the whole weight text, so the limit and the warning
                // read together.
                unit = "<color=#ff6060>" + unit + " - too heavy</color>";
            }
            float flight = s_perch.FlightSecondsTo(destination);

            s_info.text = $"To {destination.Name}: {PostOffice.FormatDuration(flight)}" +
                          $"\n<size=13>{unit}</size>" + mealsLine + flightsLine;
            // Cargo flights need the raven willing to fly, a light enough load, and flights left.
            s_send.interactable = !s_perch.RefusesToFly && !tooHeavy && !outOfFlights;
        }
        // Either one sends a raven; both empty, there is nothing to send.
        s_send.interactable &= (hasCargo || hasNote);
    }

    // Newest first: the thing you just got is what you want to see.
    private static List<int> MailOrder(List<Letter> letters)
    {
        // Indices rather than letters are returned, so each row keeps the real Mailbox position
        // that OpenLetter and DeleteLetter take; three letters give [2, 1, 0].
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

        // Same paging as the send list: 13 letters give 3 pages, an empty mailbox still gives 1.
        int pages = Mathf.Max(1, (order.Count + RowsPerPage - 1) / RowsPerPage);
        s_mailPageIndex = Mathf.Clamp(s_mailPageIndex, 0, pages - 1);

        for (int row = 0; row < RowsPerPage; row++)
        {
            int index = s_mailPageIndex * RowsPerPage + row;
            bool shown = index < order.Count;
            s_mailRows[row].gameObject.SetActive(shown);
            if (!shown)
            {
                s_mailTargets[row] = -1;
                continue;
            }

            Letter letter = letters[order[index]];
            s_mailTargets[row] = order[index];
            // Unread letters carry a gold dot; read ones get spaces so the names stay roughly
            // lined up.
            string dot = letter.Read ? "   " : "<color=#ffd45a>●</color> ";
            s_mailTexts[row].text = $"{dot}{letter.From} <size=12>Day {RavenMail.Day(letter.SentAt)}</size>  " +
                                    $"<size=13>{RavenMail.Preview(letter.Text, 18)}</size>";
            s_mailTexts[row].color = letter.Read ? Faded : Plain;
        }

        bool paged = pages > 1;
        s_mailPrev.gameObject.SetActive(paged);
        s_mailNext.gameObject.SetActive(paged);
        s_mailPage.text = paged ? $"{s_mailPageIndex + 1} / {pages}" : "";
        s_mailHint.text = letters.Count == 0 ? "No letters yet.\nWrite one from the Send tab." : "Click a letter to read it.";
    }

    private static void RefreshRead()
    {
        List<Letter> letters = s_perch.Mailbox;
        // If the mailbox is now shorter than the stored index, drop back to the list; the repeated
        // Refresh then takes the list branch because s_reading is -1.
        if (s_reading >= letters.Count)
        {
            s_reading = -1;
            Refresh();
            return;
        }

        Letter letter = letters[s_reading];
        // The player name is added in brackets only when the letter carries one.
        string from = string.IsNullOrEmpty(letter.FromPlayer)
            ? letter.From
            : $"{letter.From} ({letter.FromPlayer})";
        s_readHeader.text = $"From {from}\n<size=14>Day {RavenMail.Day(letter.SentAt)}</size>";
        s_readBody.text = letter.Text;
    }

    // The perch's current tier - with the next one's price, when it has one.
    private static void RefreshPerch()
    {
        PerchTier tier = s_perch.Tier;
        // A tier without a name shows an empty header rather than failing.
        s_tierHeader.text = tier.Name ?? "";
        s_tierStats.text =
            $"{tier.Biome} - cargo {tier.CargoWidth}x{tier.CargoHeight}, speed {RavenFood.FormatSpeed(tier.SpeedMultiplier)}" +
            WeightSuffix(tier);

        bool feeding = Plugin.UseFood.Value;
        s_perchMeals.text = feeding ? s_perch.MealsStatus : "";
        s_perchFeed.gameObject.SetActive(feeding);

        PerchTier next = s_perch.NextTier;
        // No next tier: blank the cost lines and hide Upgrade, since nothing is left to buy.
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

        s_nextHeader.text = $"Next: {next.Name}\n<size=13>{next.Biome} - cargo " +
                            $"{next.CargoWidth}x{next.CargoHeight}, " +
                            $"speed {RavenFood.FormatSpeed(next.SpeedMultiplier)}" +
                            WeightSuffix(next) + "</size>";

        List<KeyValuePair<string, int>> cost = next.Requirements();
        Inventory inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        // Starts false with no requirements or no inventory, so a tier with an empty cost list
        // can't be bought from here.
        bool canPay = cost.Count > 0 && inventory != null;

        for (int i = 0; i < CostLines; i++)
        {
            if (i >= cost.Count)
            {
                s_costLines[i].text = "";
                continue;
            }

            ItemDrop.ItemData item = PerchTiers.ItemData(cost[i].Key);
            if (item == null)
            {
                // A requirement that isn't in the game would never be payable - show it,
                // rather than a tier that silently can't be reached.
                s_costLines[i].text = $"<color=#ff6060>{cost[i].Key} (not in this game)</color>";
                canPay = false;
                continue;
            }

            // Without an inventory every count is zero and every line shows as short.
            int have = inventory != null ? inventory.CountItems(item.m_shared.m_name, -1, true) : 0;
            bool enough = have >= cost[i].Value;
            canPay &= enough;
            string colour = enough ? "#9be07a" : "#ff8060";
            s_costLines[i].text = $"<color={colour}>{PerchTiers.DisplayName(cost[i].Key)}  {have}/{cost[i].Value}</color>";
        }
        // Requirements past the shown lines count as well, so one the player lacks keeps it off.
        for (int i = CostLines; i < cost.Count; i++)
        {
            ItemDrop.ItemData item = PerchTiers.ItemData(cost[i].Key);
            // inventory is only dereferenced while canPay is still true, which can't happen when
            // inventory is null.
            canPay = canPay && item != null && inventory.CountItems(item.m_shared.m_name, -1, true) >= cost[i].Value;
        }

        s_upgrade.gameObject.SetActive(true);
        // The button stays visible but greyed out until every requirement, shown or not, is met.
        s_upgrade.interactable = canPay;
    }

    private static string WeightSuffix(PerchTier tier)
    {
        // Zero or less means no weight limit and no suffix; a limit of 150 gives ", max 150 wt".
        return tier.CargoWeightLimit > 0f ? $", max {tier.CargoWeightLimit:0.#} wt" : "";
    }

    private static void OnUpgradeClicked()
    {
        if (s_perch != null && Player.m_localPlayer != null)
        {
            s_perch.Upgrade(Player.m_localPlayer);
            Refresh();
        }
    }

    private static void SwitchTab(Tab tab)
    {
        s_tab = tab;
        // Changing tabs always closes an open letter, so returning to Mail shows the list.
        s_reading = -1;
        Refresh();
    }

    private static bool HasCargo()
    {
        Container container = s_perch != null ? s_perch.GetComponent<Container>() : null;
        // Cargo means any item in the perch's own container inventory; a missing container or
        // inventory counts as empty.
        return container != null && container.GetInventory() != null && container.GetInventory().NrOfItems() > 0;
    }

    private static void OnDestinationClicked(int row)
    {
        // Hidden rows hold ZDOID.None, so a stale click on one does nothing.
        if (s_perch == null || s_destTargets[row] == ZDOID.None)
        {
            return;
        }
        s_perch.Select(s_destTargets[row]);
        Refresh();
    }

    private static void OnWriteNoteClicked()
    {
        if (s_perch == null)
        {
            return;
        }
        PerchInfo destination = s_perch.SelectedDestination(s_perch.Destinations());
        // The note window's title names the selected destination when there is one.
        string title = destination != null ? $"Note to {destination.Name}" : "Write a note";
        NoteWriter.Open(s_perch, title);
    }

    private static void OnFeedClicked()
    {
        if (s_perch != null && Player.m_localPlayer != null)
        {
            s_perch.FeedBest(Player.m_localPlayer);
            Refresh();
        }
    }

    private static void OnSendClicked()
    {
        if (s_perch != null && Player.m_localPlayer != null)
        {
            s_perch.Send(Player.m_localPlayer);
            Refresh();
        }
    }

    private static void OnLetterClicked(int row)
    {
        if (s_perch == null || s_mailTargets[row] < 0)
        {
            return;
        }
        // The stored index is the real Mailbox position, so OpenLetter and the letter view both
        // see the letter clicked.
        s_reading = s_mailTargets[row];
        s_perch.OpenLetter(s_reading);
        Refresh();
    }

    // Writing back is addressing a raven: choose the note, and only "Send" carries it off.
    private static void OnReplyClicked()
    {
        if (s_perch == null || s_reading < 0)
        {
            return;
        }
        List<Letter> letters = s_perch.Mailbox;
        if (s_reading >= letters.Count)
        {
            return;
        }

        Letter letter = letters[s_reading];
        PerchInfo sender = RavenMail.FindSender(letter);
        if (sender == null)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"Can't find the perch \"{letter.From}\" any more");
            return;
        }

        // The sender's perch becomes the selected destination and the tab switches to Send; no
        // Refresh runs here, so the panel follows at the next timed refresh.
        s_perch.Select(sender.Id);
        s_tab = Tab.Send;
        s_reading = -1;
        NoteWriter.Open(s_perch, $"Reply to {letter.From}");
    }

    private static void OnKeepClicked()
    {
        if (s_perch == null || s_reading < 0 || Player.m_localPlayer == null)
        {
            return;
        }
        List<Letter> letters = s_perch.Mailbox;
        if (s_reading < letters.Count)
        {
            // Keep hands the player a copy and leaves the letter in the mailbox.
            LetterItem.GiveCopy(Player.m_localPlayer, letters[s_reading]);
        }
    }

    private static void OnDeleteClicked()
    {
        if (s_perch != null && s_reading >= 0)
        {
            // After the delete the window returns to the list, which the refresh redraws from the
            // shortened mailbox.
            s_perch.DeleteLetter(s_reading);
            s_reading = -1;
            Refresh();
        }
    }
}
