/*
 * Decodes one server packet at a time and applies it to the client: the first byte picks a
 * ServerOp, and each case reads that message's fields in wire order from a single PacketReader.
 * The decoded data updates shared state such as _world (map, entities, stats, inventory, marks),
 * the UI panels and the local walk-prediction fields (_predicted, _confirmedPos, _awaitingMove,
 * _predStepMs). Fields added at the end of a message are read only when r.Remaining shows enough
 * bytes, so shorter packets still decode. LoginOk must come first in a session: it resets the
 * world and session-scoped flags that later messages, such as the player's own EntitySpawn, depend
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client;

/// <summary>Client root: login/create screens, network loop, input to tile walk, drawing.</summary>
public partial class Main : Node2D
{
    /// <summary>
    /// Called once per received packet. The reader is sequential, so every case must consume its
    /// fields in exactly the order the server writes them. Reading one field too few or too many
    /// shifts everything after it. An opcode with no case is ignored.
    /// </summary>
    private void HandlePacket(byte[] data)
    {
        var r = new PacketReader(data);
        var op = (ServerOp)r.U8();
        // One timestamp is taken per packet, so every timer set while handling it (move starts,
        // speech, conditions, effects) shares the same base. Blood, corpses, eclipse and day/night
        // use Godot.Time.GetTicksMsec() directly instead.
        double now = Entity.Now;
        switch (op)
        {
            case ServerOp.LoginOk:
                {
                    // LoginOk layout: own entity id, map width, map height, then a third U16. The
                    // third value is passed to Reset and also becomes the initial _predStepMs,
                    // which makes it the step time in ms until the first own EntityMove replaces
                    // it.
                    int myId = r.I32();
                    ushort w = r.U16(), h = r.U16(), stepMs = r.U16();
                    _world.Reset(myId, w, h, stepMs);
                    // Open bag windows belong to the previous session: close them.
                    foreach (var old in _bags.ToArray())
                    {
                        old.Close();
                    }
                    // Clears all per-session bag, area and minimap state. Without this, the new
                    // character would inherit the previous one's saved bag layout, and the minimap
                    // guard in EntityAdd would never load the new map.
                    _bagsOpened = false;
                    _savedBags = null;
                    _bagsSendAt = 0;
                    _world.Areas.Clear();
                    _minimapLoaded = false;
                    // _pendingName was set when the login or create request went out. It becomes
                    // the active name and is persisted as _lastCharacter, so character select can
                    // preselect it next time.
                    _myName = _pendingName;
                    _lastCharacter = _myName;
                    SaveSettings();
                    _chatLog.Clear();
                    _hunt.Reset();
                    _login.Visible = false;
                    _charSelect.Visible = false;
                    _loginForm.Visible = true;
                    _hud.Visible = true;
                    // A new session starts with no step in flight and an empty prediction queue.
                    // Stale predictions would otherwise be matched against the new character's
                    // first moves.
                    _awaitingMove = false;
                    _predicted.Clear();
                    _predStepMs = stepMs;
                    _passwordEdit.Text = "";
                    if (_screenshotPath is not null)
                    {
                        // The screenshot waits for the configured delay plus one step time for
                        // each queued auto-walk step. Example: _screenshotDelay 2, _autoWalk of
                        // length 5, stepMs 200 gives now + 2000 + 1000.
                        _screenshotAt = now + _screenshotDelay * 1000 + _autoWalk.Length * stepMs;
                    }
                    if (_openFurs)
                    {
                        _inventory.ToggleFurWindow();
                    }
                    if (_openOutfits)
                    {
                        _outfits.Visible = true;
                    }
                    if (_aimTest is not null)
                    {
                        StartAim(_aimTest, -1);
                        // The marker shows where the cursor is, so move it.
                        var sc = GetViewport().GetVisibleRect();
                        // The centre of the play field is the viewport centre, shifted sideways by
                        // half the difference between the left and right side panels and up by
                        // half the bottom bar height.
                        var view = sc.Size / 2 + new Vector2((FieldL - FieldR) / 2f, -BottomH / 2f);
                        GetViewport().WarpMouse(
                            view + new Vector2(96f * _renderer.Scale.X, -32f * _renderer.Scale.X));
                    }
                    if (_autoSay is not null)
                    {
                        // `|` splits commands on one line (`@pm Name msg` needs a space).
                        foreach (string line in _autoSay.Split(" | "))
                        {
                            // Each _autoSay segment is one of three kinds: "@respawn" sends a
                            // Respawn request and hides the death screen if one exists; "@pm Name
                            // text" sends a private message; anything else is sent as ordinary
                            // speech.
                            if (line == "@respawn")
                            {
                                _net?.Send(new PacketWriter(ClientOp.Respawn, 64));
                                if (_death is not null)
                                {
                                    _death.Visible = false;
                                }
                            }
                            else if (line.StartsWith("@pm ") && line[4..].Split(' ', 2) is { Length: 2 } parts)
                            {
                                _net?.Send(new PacketWriter(ClientOp.PrivateMessage, 64).Str(parts[0]).Str(parts[1]));
                            }
                            else
                            {
                                _net?.Send(new PacketWriter(ClientOp.Say, 64).Str(line));
                            }
                        }
                    }
                    break;
                }
            case ServerOp.LoginFail:
                // The failure reason string is shown on the login screen.
                ShowLogin(r.Str());
                break;

            case ServerOp.TwoFactorRequired:
                {
                    // TwoFactorRequired carries one string. When it is non-empty it is shown as the
                    // message. An empty string means a plain request for the code and also clears
                    // any code typed before.
                    string need = r.Str();
                    // The current connection is dropped here. The code is sent later on a new
                    // connection, which Connect(false) opens below when _codeTest is set.
                    _net?.Dispose();
                    _net = null;
                    ShowLogin(need.Length > 0 ? need : ""); // back to the form for the code step
                    ShowCodeField(true);
                    if (need.Length == 0) { _codeEdit.Text = ""; }
                    _modeHint.Text = "To konto ma weryfikację dwuetapową. Wpisz 6-cyfrowy kod z aplikacji " +
                        "uwierzytelniającej (Google Authenticator, Microsoft Authenticator…). " +
                        "Zgubiłeś telefon? Wpisz jeden z kodów zapasowych.";
                    _codeEdit.GrabFocus();
                    // _codeTest is consumed once: it fills the field, is set to null so a second
                    // TwoFactorRequired does not loop, and then reconnects to submit the code.
                    if (_codeTest is not null)
                    {
                        _codeEdit.Text = _codeTest;
                        _codeTest = null;
                        Connect(false); // fresh connection, then code instead of password
                    }
                    break;
                }

            // CharacterList layout: account string, notice string, a U8 count, then per character an
            // id, name, level, vocation, look and four I32 colors. The count is a byte, so at
            // most 255 entries are read.
            case ServerOp.CharacterList:
                {
                    string acct = r.Str();
                    string notice = r.Str();
                    int count = r.U8();
                    var entries = new List<CharacterSelectPanel.Entry>();
                    for (int i = 0; i < count; i++)
                    {
                        int id = r.I32();
                        string name = r.Str();
                        ushort level = r.U16();
                        byte vocation = r.U8();
                        ushort look = r.U16();
                        int[] colors = new int[4];
                        for (int j = 0; j < 4; j++)
                        {
                            colors[j] = r.I32();
                        }
                        entries.Add(new CharacterSelectPanel.Entry(id, name, level, vocation, look, colors));
                    }
                    // The list is kept in _charEntries and handed to the select panel. The login
                    // and create buttons are re-enabled because the request they started has now
                    // been answered.
                    _charEntries = entries;
                    _loginForm.Visible = false;
                    _charSelect.Visible = true;
                    _loginButton.Disabled = false;
                    _createButton.Disabled = false;
                    _passwordEdit.Text = "";
                    // Leaving create mode here means a successful character creation returns to
                    // the normal select view.
                    if (_createMode)
                    {
                        SetCreateMode(false);
                    }
                    // _lastCharacter lets the panel preselect the character last played (see
                    // LoginOk).
                    _charSelect.SetCharacters(acct, entries, notice, _lastCharacter);
                    // The one-shot hooks take priority in this order: _newCharTest immediately
                    // requests a character with that name, and is remembered as _pendingName so
                    // LoginOk can adopt it. Only if it is unset does _charSelectTest pick an
                    // index.
                    if (_newCharTest is not null)
                    {
                        _pendingName = _newCharTest;
                        _newCharTest = null;
                        _net?.Send(new PacketWriter(ClientOp.CreateCharacter, 64).Str(_pendingName));
                    }
                    else if (_charSelectTest >= 0 && notice.Length == 0)
                    {
                        int q = _charSelectTest;
                        _charSelectTest = -1;
                        _charSelect.PlayIndex(q);
                    }
                    break;
                }
            case ServerOp.AskEmail:
                // The panel receives the server's prompt string.
                _emailBind.Ask(r.Str());
                if (_bindEmailTest != null)
                {
                    // _bindEmailTest is expected as two comma-separated values. It is cleared and
                    // applied only when the split yields exactly two parts; otherwise it stays set
                    // for a later AskEmail.
                    string[] p = _bindEmailTest.Split(',');
                    if (p.Length == 2) { _bindEmailTest = null; _emailBind.AutoFill(p[0], p[1]); }
                }
                break;
            case ServerOp.BindEmailResult:
                int code = r.U8();
                string txt = r.Str();
                _emailBind.SetResult(code, txt);
                // Result code 1 is the only case that copies the bound email into the login name
                // field, saves settings and echoes the text to the system chat.
                if (code == 1)
                {
                    _nameEdit.Text = _emailBind.Email; // prefilled on the next start
                    SaveSettings();
                    AddChatLine(ChatChannel.System, "", txt);
                }
                break;
            // MapChunk carries chunk coordinates, then 256 ground values, the same number of
            // object values and one floor byte per entry, all in that order.
            case ServerOp.MapChunk:
                int cx = r.U16();
                int cy = r.U16();
                var ground = new ushort[256];
                r.U16Array(ground);
                var objects = new ushort[ground.Length];
                r.U16Array(objects);
                var floors = new byte[ground.Length];
                // Floors are read one byte at a time because they are U8 on the wire, unlike the
                // U16 arrays above.
                for (int i = 0; i < floors.Length; i++)
                {
                    floors[i] = r.U8();
                }
                _world.ApplyChunk(cx, cy, ground, objects, floors);
                break;

            case ServerOp.EntityAdd:
                // EntityAdd always starts with id, kind, look, name, position, direction and hp
                // percent. Kind-dependent optional fields follow.
                var e = new Entity
                {
                    Id = r.I32(),
                    Kind = (EntityKind)r.U8(),
                    Look = r.U16(),
                    Name = r.Str()
                };
                // The spawn position is applied with Teleport, so a newly seen entity appears in
                // place with no walk animation.
                e.Teleport(r.U16(), r.U16(), (Direction)r.U8());
                e.HpPercent = r.U8();
                if (e.Kind is EntityKind.Player or EntityKind.Statue)
                {
                    // Colors are optional (older servers omit them)
                    if (r.Remaining >= 16)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            e.Colors[k] = r.I32();
                        }
                    }
                }
                // Mount and then fame rank are each read only for players and only while a byte
                // remains, so a packet that ends after the mount still leaves FameRank at its
                // default.
                if (e.Kind == EntityKind.Player && r.Remaining >= 1)
                {
                    e.Mount = r.U8(); // mount look, appended last (optional)
                }
                if (e.Kind == EntityKind.Player && r.Remaining >= 1)
                {
                    e.FameRank = r.U8(); // fame rank badge (optional)
                }
                if (e.Kind == EntityKind.Monster && r.Remaining >= 1)
                {
                    // Only the lowest bit of the rarity byte is used.
                    e.Rare = (r.U8() & 1) != 0; // rarity flag (optional)
                }
                // Monsters and NPCs with an even id face left and all others face right, which
                // gives a crowd mixed facings. Example: monster 42 faces left, monster 43 does
                // not.
                e.FacingLeft = e.Kind is EntityKind.Monster or EntityKind.Npc && e.Id % 2 == 0;
                // A spawn for an id that is already known replaces the old entity object
                // completely.
                _world.Entities[e.Id] = e;
                if (e.Id == _world.MyId)
                {
                    _myName = e.Name; // avatar art & minimap markers need it
                    // The minimap, hotkeys and one-shot panels are set up only once per session,
                    // on the first own spawn after the map exists. If Map is still null, this
                    // waits for a later own spawn. LoginOk resets _minimapLoaded.
                    if (!_minimapLoaded && _world.Map is not null)
                    {
                        var map = _world.Map;
                        _minimap.Load(_host, e.Name, map.Width, map.Height);
                        _hotkeys.Load(_host, e.Name); // the saved binds follow the character
                        if (_showHotkeys)
                        {
                            _hotkeys.ShowSettings();
                        }
                        if (_showQuestLog)
                        {
                            _questLog.Open();
                        }
                        // _minimapPanTest is nullable, and the pattern both checks it and unwraps
                        // it.
                        if (_minimapPanTest is Vector2 pan)
                        {
                            _minimap.PanBy(pan);
                        }
                        if (_bannerTest)
                        {
                            _banner.Show("Poziom 349!", "Awansowałeś z poziomu 348 na poziom 349.");
                            _banner.Show("Magia: 6", "Twoja umiejętność „Magia” wzrasta do poziomu 6.");
                        }
                        // Opening the private tab takes focus away from the chat input, which is
                        // then released so keys keep driving the character.
                        if (_openPm is not null)
                        {
                            OpenPrivateTab(_openPm, true);
                            _chatInput.ReleaseFocus();
                        }
                        _minimapLoaded = true;
                    }
                }
                break;

            case ServerOp.EntityRemove:
                int gone = r.I32();
                _world.Entities.Remove(gone);
                // A despawned creature cannot stay targeted, so the target id falls back to 0.
                if (_world.TargetId == gone)
                {
                    _world.TargetId = 0;
                }
                break;

            // EntityMove: id, new tile, direction and step duration in ms. Moves of unknown ids
            // are read and then dropped.
            case ServerOp.EntityMove:
                int movedId = r.I32();
                int nx = r.U16(), ny = r.U16();
                var dir = (Direction)r.U8();
                int moveMs = r.U16();
                if (_world.Entities.TryGetValue(movedId, out Entity? moved))
                {
                    // Other entities simply animate toward the new tile. Only the own character
                    // goes through prediction reconciliation.
                    if (movedId != _world.MyId)
                    {
                        moved.StartMove(nx, ny, dir, moveMs, now);
                    }
                    else
                    {
                        // Own move: server's speed is the ground truth, and the walk chain
                        // must know when this step has actually started.
                        _awaitingMove = false;
                        _confirmedPos = (nx, ny);
                        // The server's step time is normalised by what StepDuration gives this
                        // direction for a base of 1000. Example: moveMs 300 with
                        // StepDuration(1000) returning 1500 gives _predStepMs 200.
                        _predStepMs = moveMs * 1000.0 / dir.StepDuration(1000);
                        // Predicted steps are confirmed in order. If the oldest prediction equals
                        // the server's tile, it is dequeued and the case ends without StartMove,
                        // because the client already animated that step.
                        if (_predicted.Count > 0)
                        {
                            (int px, int py) = _predicted.Peek();
                            if (px == nx && py == ny)
                            {
                                _predicted.Dequeue();
                                // When this was the last prediction and the avatar already stands
                                // on the tile, only MoveDuration is updated to the server's value.
                                if (_predicted.Count == 0 && moved.X == nx && moved.Y == ny)
                                {
                                    moved.MoveDuration = moveMs; // idle: guard may have expired mid-step
                                }
                                break;
                            }
                            else
                            {
                                // If the server's tile differs from the oldest prediction, every
                                // prediction is dropped and the code below moves the avatar to
                                // where the server says it is.
                                _predicted.Clear(); // desync: follow the server
                            }
                        }
                        // StartMove runs only when the avatar is not already on the tile, which
                        // avoids replaying a step that has already finished.
                        if (moved.X != nx || moved.Y != ny)
                        {
                            moved.StartMove(nx, ny, dir, moveMs, now);
                        }
                    }
                }
                break;

            case ServerOp.Outfits:
                {
                    // One byte per outfit, and only the value 1 counts as unlocked. The array
                    // length follows the count sent.
                    int n = r.U8();
                    var unlocked = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        unlocked[i] = r.U8() == 1;
                    }
                    _outfits.SetUnlocked(unlocked);
                    break;
                }

            case ServerOp.KnownSpells:
                {
                    int n = r.U16();
                    var known = new HashSet<string>();
                    for (int i = 0; i < n; i++)
                    {
                        known.Add(r.Str());
                    }
                    // The whole set is replaced, not merged. Hotkeys and the recipe book are then
                    // told, because their spell-dependent state follows KnownSpells.
                    _world.KnownSpells = known;
                    _hotkeys.SpellsChanged();
                    _recipeBook.SpellsChanged();
                    break;
                }

            case ServerOp.PartyList:
                {
                    // Party is rebuilt from scratch each time, so members left out of the packet
                    // disappear. Each member id maps to a flag that is true only for the byte 1.
                    _world.Party.Clear();
                    int n = r.U8();
                    for (int i = 0; i < n; i++)
                    {
                        int memberId = r.I32();
                        _world.Party[memberId] = r.U8() == 1;
                    }
                    break;
                }

            case ServerOp.Announce:
                {
                    string title = r.Str();
                    string text = r.Str();
                    _banner.Show(title, text);
                    // Audio receives only the title of the announcement.
                    _audio.OnAnnounce(title);
                    break;
                }

            case ServerOp.MoveDenied:
                {
                    int rx = r.U16(), ry = r.U16();
                    var rdir = (Direction)r.U8();
                    // A rejected own step clears all predictions and marks the server's tile as
                    // confirmed. If the avatar is already there it just snaps and turns; otherwise
                    // it walks back in a fixed 120 ms.
                    if (_world.Me is Entity me)
                    {
                        _predicted.Clear();
                        _awaitingMove = false;
                        _confirmedPos = (rx, ry);
                        if (me.X == rx && me.Y == ry)
                        {
                            me.Teleport(rx, ry, rdir);
                        }
                        else
                        {
                            me.StartMove(rx, ry, rdir, 120, now);
                        }
                        // For 150 ms after a rejection new steps stay blocked, so a late teleport
                        // echo cannot release the next step too early.
                        _moveBlockedUntil = now + 150; // grace: a late teleport must not unlock a step
                        if (_walkGoal.HasValue)
                        {
                            // Dropping _path forces a new route from the current tile. The fifth
                            // failure in a row (_pathFailures reaching 5) stops auto-walk.
                            _path = null; // unknown obstacle ahead: A* again from here
                            if (++_pathFailures > 4) { StopWalking(); }
                        }
                    }
                    break;
                }

            case ServerOp.EntityTeleport:
                int tpId = r.I32();
                int tpx = r.U16(), tpy = r.U16();
                var tpDir = (Direction)r.U8();
                // While steps are still predicted, a teleport of the own character onto the last
                // confirmed tile is treated as an echo and ignored entirely.
                if (tpId == _world.MyId && _predicted.Count > 0 && _confirmedPos == (tpx, tpy))
                {
                    break; // late echo of our own step; still predicting
                }
                // Any other own teleport makes the server authoritative: predictions are cleared
                // and the target tile becomes the confirmed position.
                if (tpId == _world.MyId)
                {
                    _predicted.Clear();
                    _confirmedPos = (tpx, tpy);
                }
                if (_world.Entities.TryGetValue(tpId, out Entity? tp))
                {
                    // This must be computed before Teleport changes tp.X and tp.Y. A teleport onto
                    // the tile the avatar already occupies, while a step is awaited, means the
                    // step was refused.
                    bool stepTp = tpId == _world.MyId && tp.X == tpx && tp.Y == tpy && _awaitingMove;
                    // The distance check uses the larger of the two axis differences, so a
                    // diagonal step of (1,1) still counts as one tile, while (2,0) triggers the
                    // lock.
                    if (tpId == _world.MyId && Math.Max(Math.Abs(tp.X - tpx), Math.Abs(tp.Y - tpy)) > 1)
                    {
                        // a >1-tile teleport is a link (ladder/portal): a held key would
                        // walk us straight back through the link we just used.
                        StopWalking();
                        _keysLockedAfterLink = true;
                    }
                    tp.Teleport(tpx, tpy, tpDir);
                    if (stepTp)
                    {
                        // Same tile = a failed step: A* around it.
                        _awaitingMove = false;
                        // A refused step is handled like MoveDenied: a 150 ms block, a fresh
                        // path and the same fifth-failure stop.
                        _moveBlockedUntil = now + 150;
                        if (_walkGoal.HasValue)
                        {
                            _path = null;
                            if (++_pathFailures > 4) { StopWalking(); }
                        }
                    }
                }
                break;

            // Talk layout: speaker id, speaker name, text, channel byte. Private messages may add
            // a trailing tab name.
            case ServerOp.Chat:
                int who = r.I32();
                string speaker = r.Str();
                string said = r.Str();
                var channel = (ChatChannel)r.U8();
                if (channel == ChatChannel.PrivateReceive)
                {
                    // an optional trailing name picks the private tab
                    AddPrivateLine(r.Remaining > 0 ? r.Str() : speaker, speaker, said);
                    break;
                }
                AddChatLine(channel, speaker, said);
                // System lines containing "kilof" or "wyczerpa" clear the current mining target.
                if (channel == ChatChannel.System
                    && (said.Contains("kilof") || said.Contains("wyczerpa")))
                {
                    _mineTarget = null;
                }
                // A system line that contains any SpellRejections phrase within 1500 ms of the
                // last spell cast cancels that spell's cooldown display.
                if (channel == ChatChannel.System && now - _spellSentAt < 1500
                    && SpellRejections.Any(said.Contains))
                {
                    _overlay.CancelCooldown();
                }
                // Only local speech from a known entity becomes a speech bubble. Other channels go
                // to the chat log only.
                if (channel == ChatChannel.Say && _world.Entities.TryGetValue(who, out Entity? talker))
                {
                    // Spell incantations are recognised by their words, also with a trailing argument.
                    string low = said.Trim().TrimEnd('!', '.').ToLowerInvariant();
                    talker.SpeechSpell = GameData.Default.Spells.Values.Any(
                        sp => low == sp.Words || low.StartsWith(sp.Words + " "));
                    talker.Speech = said;
                    // Spell words stay up for 1600 ms. Other speech stays for 3000 ms plus 60 ms
                    // per character, so a 20-character line lasts 4200 ms.
                    talker.SpeechUntil = now + (talker.SpeechSpell ? 1600 : 3000 + said.Length * 60);
                }
                break;

            case ServerOp.EntityHealth:
                {
                    int hid = r.I32();
                    byte hp = r.U8();
                    if (_world.Entities.TryGetValue(hid, out Entity? hurt))
                    {
                        // The hp percent is stored before audio is told, so the sound handler sees
                        // the new value.
                        hurt.HpPercent = hp;
                        _audio.OnEntityHealth(hurt, hp);
                    }
                }
                break;

            case ServerOp.Hit:
                {
                    int hitId = r.I32();
                    int dmg = r.I32();
                    var kind = (HitKind)r.U8();
                    if (_world.Entities.TryGetValue(hitId, out Entity? struck))
                    {
                        _overlay.ShowHit(struck, dmg, kind);
                        _audio.OnHit(struck, dmg, kind);
                        // Blood is only placed for positive blood-kind damage on monsters, players
                        // or NPCs. The pool sits on the struck entity's current tile.
                        if (kind == HitKind.Physical && dmg > 0 && struck.Kind is EntityKind.Monster
                            or EntityKind.Player or EntityKind.Npc)
                        {
                            _world.AddBlood(struck.X, struck.Y, false, Godot.Time.GetTicksMsec());
                        }
                        // With _autoFight on, poison damage to monsters is also written to the
                        // Godot output.
                        if (_autoFight && kind == HitKind.Poison && struck.Kind == EntityKind.Monster)
                        {
                            GD.Print($"Jad: {struck.Name} -{dmg}");
                        }
                    }
                }
                break;

            case ServerOp.PlayerStats:
                var s = _world.Stats;
                // Stats order on the wire: hp, max hp, level, three I64 experience values, attack,
                // armor, mana, max mana, vocation, then optional promotion and talent points.
                s.Hp = r.U16(); s.MaxHp = r.U16();
                s.Level = r.U16();
                s.Exp = r.I64(); s.ExpThisLevel = r.I64(); s.ExpNextLevel = r.I64();
                s.Attack = r.U16(); s.Armor = r.U16();
                s.Mana = r.U16(); s.MaxMana = r.U16();
                s.Vocation = r.U8();
                // Three bytes are needed: one for the promotion flag and two for talent points.
                // When they are absent, the earlier values stay in place.
                if (r.Remaining >= 3) // older servers omit promotion status and talent points
                {
                    s.Promoted = r.U8() == 1;
                    s.TalentPoints = r.U16();
                }
                // The vocation is also copied into a static on HotkeyBar.
                HotkeyBar.MyVocation = s.Vocation;
                // odświeżanie doświadczenia tylko gdy analizator widoczny
                if (_uiHuntOn) _hunt.SetExp(s.Exp, s.ExpNextLevel);
                break;

            case ServerOp.Inventory:
                int pages = r.U8();
                // The old equipment ids are captured before being overwritten, so the equip sound
                // check below can compare them.
                var oldEquip = Array.ConvertAll(_world.Equipment, slot => slot.Id);
                // Exactly _world.Equipment.Length id/count pairs are read. That array is never
                // resized here, so the server must send that many slots.
                for (int i = 0; i < _world.Equipment.Length; i++)
                {
                    _world.Equipment[i] = new ItemSlotData { Id = r.U16(), Count = r.U16() };
                }
                // The backpack array is reallocated only when the slot count changes. Each page
                // is 20 entries, so pages 3 gives 60 id/count pairs read.
                if (_world.Backpack.Length != pages * Rules.BackpackSize)
                {
                    _world.Backpack = new ItemSlotData[pages * Rules.BackpackSize];
                }
                for (int i = 0; i < _world.Backpack.Length; i++)
                {
                    _world.Backpack[i] = new ItemSlotData { Id = r.U16(), Count = r.U16() };
                }
                // Quiver contents (optional).
                int quiverCount = r.Remaining > 0 ? r.U8() : 0;
                for (int i = 0; i < quiverCount; i++)
                {
                    var qs = new ItemSlotData { Id = r.U16(), Count = r.U16() };
                    // Quiver entries beyond Quiver.Length are still read, so the reader stays
                    // aligned, but they are discarded.
                    if (i < _world.Quiver.Length)
                    {
                        _world.Quiver[i] = qs;
                    }
                }
                // Bag links (optional).
                int links = r.Remaining >= 2 ? r.U16() : 0;
                var ids = new int[links];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = r.I32();
                }
                _world.BagLinks = ids;
                _inventory.Refresh(_world);
                // Once the inventory is refreshed, an open quiver dock is closed if there is no
                // quiver anymore. Otherwise, the first time a quiver appears in this run, the dock
                // is reopened if the saved UI config says it was open.
                if (_quiverDock is not null && !_inventory.HasQuiver)
                {
                    ToggleQuiverDock(); // nothing to dock anymore
                }
                else if (!_quiverRestored && _inventory.HasQuiver)
                {
                    _quiverRestored = true;
                    if ((bool)_uiCfg.GetValue("okna", "quiver_otwarty", false)
                        && _quiverDock is null)
                    {
                        ToggleQuiverDock();
                    }
                }
                RefreshBags();
                // The storage panel is refreshed only while a storage container is open (Storage
                // non-null).
                if (_world.Storage is not null)
                {
                    _storage.Refresh(_world);
                }

                _audio.OnInventory(_world);
                // An equip sound when a new item lands in one of the first eight slots.
                for (int i = 0; i < oldEquip.Length; i++)
                {
                    // One equip sound at most per packet: only for slots 0 to 7, and only when a
                    // slot changed to a non-empty item.
                    if (oldEquip[i] != _world.Equipment[i].Id && _world.Equipment[i].Id != 0 && i < 8)
                    {
                        _audio.OnEquip();
                        break;
                    }
                }
                break;

            case ServerOp.GroundItems:
                {
                    // GroundItems: tile, a U8 item count, the items, then an optional corpse marker.
                    int tx = r.U16(), ty = r.U16();
                    int count = r.U8();
                    var items = new List<ItemSlotData>(count);
                    for (int i = 0; i < count; i++)
                    {
                        items.Add(new ItemSlotData { Id = r.U16(), Count = r.U16() });
                    }
                    // An empty item list removes the tile's ground entry instead of storing an
                    // empty list.
                    if (count == 0)
                    {
                        _world.Ground.Remove((tx, ty));
                    }
                    else
                    {
                        _world.Ground[(tx, ty)] = items;
                    }
                    // Death marker: tile became a corpse
                    if (r.Remaining > 0 && r.U8() == 1)
                    {
                        var corpseKind = (EntityKind)r.U8();
                        ushort corpseLook = r.U16();
                        string corpseName = r.Str();
                        // Remember the original once
                        if (!_world.Corpses.ContainsKey((tx, ty)))
                        {
                            double t = Godot.Time.GetTicksMsec();
                            _world.Corpses[(tx, ty)] = new Corpse { Kind = corpseKind, Look = corpseLook,
                                Name = corpseName, Since = t };
                            _world.AddBlood(tx, ty, true, t); // floor pool at the corpse
                        }
                    }
                    else
                    {
                        _world.Corpses.Remove((tx, ty));
                    }
                    var corpse = CorpseAt(tx, ty);
                    if (corpse is not null)
                    {
                        RefreshCorpse(corpse); // only for THIS tile
                    }
                }
                break;

            // Hunt messages carry a subtype byte. An unknown subtype reads nothing more and leaves
            // the hunt tracker unchanged.
            case ServerOp.Hunt:
                byte subKind = r.U8();
                switch (subKind)
                {
                    case 1:
                        _hunt.Kill(r.Str());
                        break;
                    case 2:
                        ushort lootId = r.U16();
                        int copies = r.I32();
                        // C# evaluates arguments left to right, so the final inline I32 is read
                        // after lootId and copies, which matches the wire order.
                        _hunt.Loot(lootId, copies, r.I32());
                        break;
                    case 3:
                        ushort supplyId = r.U16();
                        int used = r.I32();
                        _hunt.Supply(supplyId, used, r.I32());
                        break;
                    case 4:
                        _hunt.Damage(r.I32());
                        break;
                    case 5:
                        _hunt.Heal(r.I32());
                        break;
                }
                break;

            case ServerOp.WhatsNew:
                {
                    // "Co nowego" window: one entry per changelog revision; optional
                    // per-entry ids and a flag follow.
                    var entries = new List<WhatsNewPanel.Entry>();
                    // Each entry holds a version/date string, a title and a U8 count of text
                    // lines.
                    int count = r.U8();
                    for (int i = 0; i < count; i++)
                    {
                        string verDate = r.Str(), title = r.Str();
                        int lineCount = r.U8();
                        var lines = new List<string>();
                        for (int j = 0; j < lineCount; j++)
                        {
                            lines.Add(r.Str());
                        }
                        entries.Add(new WhatsNewPanel.Entry(verDate, title, lines));
                    }
                    // Ids are applied only when four bytes per entry are present; otherwise every
                    // Id stays at its default. The `with` expression builds a new record for each
                    // entry.
                    if (r.Remaining >= 4 * entries.Count)
                    {
                        for (int i = 0; i < entries.Count; i++)
                        {
                            entries[i] = entries[i] with { Id = r.I32() };
                        }
                    }
                    // The trailing flag is read only if a byte remains, and counts as true only
                    // for the value 1.
                    bool history = r.Remaining >= 1 && r.U8() == 1;
                    // An empty list does not open the window.
                    if (entries.Count > 0)
                    {
                        _whatsNew.Show(entries, history);
                    }
                    break;
                }

            case ServerOp.QuestLog:
                {
                    var quests = new List<QuestLogPanel.Entry>();
                    int qCount = r.U16();
                    for (int i = 0; i < qCount; i++)
                    {
                        string qName = r.Str();
                        // Each quest sends two separate status bytes: the first means done when it
                        // equals 2, and the second means ready when it equals 1.
                        bool done = r.U8() == 2;
                        bool ready = r.U8() == 1;
                        string qGiver = r.Str(), qDesc = r.Str();
                        int sCount = r.U8();
                        var stages = new List<QuestLogPanel.Line>(sCount);
                        for (int j = 0; j < sCount; j++)
                        {
                            // The stage text and its two I32 values are read left to right as
                            // arguments, matching the wire order.
                            stages.Add(new QuestLogPanel.Line(r.Str(), r.I32(), r.I32()));
                        }
                        quests.Add(new QuestLogPanel.Entry(qName, done, ready, qGiver, qDesc, stages));
                    }
                    _questLog.SetEntries(quests);
                    break;
                }

            case ServerOp.Target:
                // A target id of 0 clears the target, the same value used for despawns and death.
                _world.TargetId = r.I32();
                break;

            case ServerOp.Conditions:
                // Conditions are replaced as a whole list. Each remaining duration arrives in
                // seconds and is turned into an absolute end time; 30 gives now + 30000.
                _world.Conditions.Clear();
                int condCount = r.U8();
                for (int i = 0; i < condCount; i++)
                {
                    _world.Conditions.Add(new ActiveCondition
                    {
                        Type = (ConditionType)r.U8(),
                        EndsAt = now + r.U16() * 1000
                    });
                }
                break;

            case ServerOp.Areas:
                // The area list is rebuilt from scratch. Each area is a name, four U16 values and
                // a flag that is true only for 1.
                _world.Areas.Clear();
                int areaCount = r.U8();
                for (int i = 0; i < areaCount; i++)
                {
                    var a = new MapArea(r.Str(), r.U16(), r.U16(), r.U16(), r.U16(), r.U8() == 1);
                    _world.Areas.Add(a);
                }
                break;

            case ServerOp.TileUpdate:
                {
                    int ux = r.U16(), uy = r.U16();
                    ushort upG = r.U16(), upO = r.U16();
                    // The old object id is read before the overwrite, so audio can compare old and
                    // new objects. Updates outside the map are read and dropped.
                    var uMap = _world.Map;          // keep the old object until after the sound check
                    if (uMap is not null && uMap.InBounds(ux, uy))
                    {
                        // Tiles are stored row-major: index = y * Width + x, so (5,3) on a
                        // 100-wide map is index 305.
                        _audio.OnTileUpdate(ux, uy, uMap.Objects[uy * uMap.Width + ux], upO);
                        uMap.Ground[uy * uMap.Width + ux] = upG;
                        uMap.Objects[uy * uMap.Width + ux] = upO;
                    }
                }
                break;

            case ServerOp.Field:
                {
                    int fx = r.U16(), fy = r.U16();
                    var ftype = (FieldType)r.U8();
                    // FieldType.None removes the tile's field entry instead of storing None.
                    if (ftype == FieldType.None)
                    {
                        _world.Fields.Remove((fx, fy));
                    }
                    else
                    {
                        _world.Fields[(fx, fy)] = ftype;
                    }
                    break;
                }

            case ServerOp.Projectile:
                {
                    int shooter = r.I32();
                    int tGx = r.U16(), tGy = r.U16();
                    int ammo = r.U8();
                    if (_world.Entities.TryGetValue(shooter, out Entity? shooterEnt))
                    {
                        // The projectile flies from the shooter's current pixel position to the
                        // target tile lifted for its height, starting now. It is dropped if the
                        // shooter is unknown.
                        _world.Projectiles.Add((shooterEnt.PixelPos(now), TilePosLifted(tGx, tGy, now), now,
                            ammo));
                        _audio.OnProjectile(ammo, shooterEnt);
                    }
                    break;
                }

            case ServerOp.MonsterSound:
                {
                    int actorId = r.I32();
                    string sound = r.Str();
                    // Actor id 0 plays a world sound. Sounds for unknown actors are dropped.
                    if (actorId == 0)
                    {
                        _audio.OnWorldSound(sound);
                    }
                    else if (_world.Entities.TryGetValue(actorId, out Entity? actor))
                    {
                        _audio.OnMonsterSound(sound, actor);
                    }
                    break;
                }

            case ServerOp.MarketList:
                {
                    r.U8(); // unused
                    int scount = r.U16();
                    // Each listing reads a U16 item id followed by four numbers (I32, U16, I32,
                    // I32), passed through to the market panel as they are.
                    var slots = new List<(ushort, int, int, int, int)>();
                    for (int i = 0; i < scount; i++)
                    {
                        slots.Add((r.U16(), r.I32(), r.U16(), r.I32(), r.I32()));
                    }
                    // A market list opens the market if it is hidden. _autoMarketItem then
                    // triggers one browse request for that item and is reset to 0.
                    if (!_market.Visible)
                    {
                        _market.Open(_world);
                    }
                    _market.ShowList(slots);
                    if (_autoMarketItem != 0)
                    {
                        _net?.Send(new PacketWriter(ClientOp.Market, 64).U8(1).U16(_autoMarketItem));
                        _autoMarketItem = 0;
                    }
                    break;
                }

            case ServerOp.MarketItem:
                {
                    ushort moItem = r.U16();
                    int moTotal = r.U16();
                    var moBuys = new List<(int, string, int, int, bool)>();
                    for (int i = 0; i < moTotal; i++)
                    {
                        // Each offer is an I32, a string, a U16, an I32 and a flag that is true
                        // for 1. A U8-counted sales history of three I32 values follows.
                        moBuys.Add((r.I32(), r.Str(), r.U16(), r.I32(), r.U8() == 1));
                    }
                    int moHist = r.U8();
                    var moSales = new List<(int, int, int)>();
                    for (int i = 0; i < moHist; i++)
                    {
                        moSales.Add((r.I32(), r.I32(), r.I32()));
                    }
                    _market.ShowItem(moItem, moBuys, moSales);
                    break;
                }
            case ServerOp.MarketMine:
                {
                    int moCount = r.U16();
                    var moMine = new List<(int, ushort, int, int)>();
                    for (int i = 0; i < moCount; i++)
                    {
                        // Own offers are an I32, a U16 item id, a U16 and an I32, in that order.
                        moMine.Add((r.I32(), r.U16(), r.U16(), r.I32()));
                    }
                    _market.ShowMine(moMine);
                    break;
                }
            case ServerOp.Weather:
                _world.Weather = (Weather)r.U8();
                break;
            case ServerOp.FightMode:
                // The fight-mode byte is passed to the inventory's mode selector as it is.
                _inventory.FightModes.SetMode(r.U8());
                break;

            case ServerOp.VipList:
                {
                    int vipCount = r.U8();
                    var vipEntries = new List<(string, bool)>(vipCount);
                    for (int i = 0; i < vipCount; i++)
                    {
                        // Each VIP entry is a name and a flag that is true only for 1.
                        vipEntries.Add((r.Str(), r.U8() == 1));
                    }
                    _vip.SetList(vipEntries);
                    break;
                }

            case ServerOp.BuildWindow:
                {
                    // All stages are read even when the flag says closed, because the packet
                    // always carries them. Closing just hides the panel.
                    bool open = r.U8() == 1;
                    string plot = r.Str();
                    int stage = r.U8();
                    int stages = r.U8();
                    int skill = r.U16();
                    var all = new List<BuildStage>(stages);
                    for (int i = 0; i < stages; i++)
                    {
                        string label = r.Str();
                        // Each stage has a label, a U16 level and a U8 count of needs, each
                        // of three U16 values.
                        int level = r.U16(), needN = r.U8();
                        var need = new List<(ushort, int, int)>(needN);
                        for (int j = 0; j < needN; j++)
                        {
                            need.Add((r.U16(), r.U16(), r.U16()));
                        }
                        all.Add(new BuildStage(label, level, need));
                    }
                    if (open)
                    {
                        _build.Open(plot, stage, skill, all);
                    }
                    else
                    {
                        _build.Visible = false;
                    }
                    break;
                }

            case ServerOp.BeehiveWindow:
                {
                    bool devOpen = r.U8() == 1;
                    int devX = r.U16();
                    int devY = r.U16();
                    int devBees = r.U8();
                    int devNeedBees = r.U8();
                    int devHoney = r.U8();
                    int devCap = r.U8();
                    int devWax = r.U8();
                    int devSec = r.U16();
                    // All fields are always present; a closed flag only hides the panel.
                    if (devOpen)
                    {
                        _beehive.Open(devX, devY, devBees, devNeedBees, devHoney, devCap, devWax, devSec);
                    }
                    else
                    {
                        _beehive.Visible = false;
                    }
                    break;
                }

            case ServerOp.CraftWindow:
                {
                    // The CraftWindow packet's header skill and the RecipeBook packet's per-recipe
                    // profession share the same CraftRecipe slot, so every recipe here gets cSkill.
                    int cSkill = r.U8();
                    int cLevel = r.U16();
                    int cPct = r.U8();
                    int cN = r.U8();
                    var cRecipes = new List<CraftRecipe>(cN);
                    for (int i = 0; i < cN; i++)
                    {
                        string cKey = r.Str();
                        ushort out_ = r.U16();
                        int outN = r.U16(), level = r.U16();
                        int failPct = r.U8();
                        int qualityPct = r.U8();
                        int ingN = r.U8();
                        var ing = new List<(ushort, int)>(ingN);
                        for (int j = 0; j < ingN; j++)
                        {
                            ing.Add((r.U16(), r.U16()));
                        }
                        // These recipes are always marked available with no facility. The level
                        // goes into the argument position that the RecipeBook case fills with the
                        // minimum skill.
                        cRecipes.Add(new CraftRecipe(cKey, cSkill, true, out_, outN, level, failPct, qualityPct, "", ing));
                    }
                    // Upgrade list.
                    int uN = r.U8();
                    var ups = new List<CraftUpgrade>(uN);
                    for (int i = 0; i < uN; i++)
                    {
                        int uSlot = r.U16();
                        ushort uFrom = r.U16();
                        ushort uOut = r.U16();
                        int uLevel = r.U16(), uFailPct = r.U8();
                        int uGold = r.I32();
                        int uIngN = r.U8();
                        var uIng = new List<(ushort, int)>(uIngN);
                        for (int j = 0; j < uIngN; j++) { uIng.Add((r.U16(), r.U16())); }
                        ups.Add(new CraftUpgrade(uSlot, uFrom, uOut, uLevel, uFailPct, uGold, uIng));
                    }
                    // The facility name is read only if bytes remain; otherwise an empty string is
                    // used.
                    string cFacility = r.Remaining > 0 ? r.Str() : "";
                    _craft.Open(cSkill, cLevel, cPct, cRecipes, ups, cFacility);
                    break;
                }

            case ServerOp.QuestMarks:
            {
                // BoardMark is a single byte. QuestMarks is cleared and refilled as entity id to
                // mark byte.
                _world.BoardMark = r.U8();
                int pn = r.U16();
                _world.QuestMarks.Clear();
                for (int i = 0; i < pn; i++)
                {
                    int pid = r.I32();
                    _world.QuestMarks[pid] = r.U8();
                }
                break;
            }

            case ServerOp.NpcMarks:
            {
                int pn = r.U16();
                // NPC marks are replaced as a whole list of (giver, name, x, y).
                _world.NpcMarks.Clear();
                for (int i = 0; i < pn; i++)
                {
                    string giver = r.Str(), name = r.Str();
                    int x = r.U16(), y = r.U16();
                    _world.NpcMarks.Add((giver, name, x, y));
                }
                break;
            }

            case ServerOp.Weekly:
            {
                bool open = r.U8() == 1;
                int tab = r.U8();
                string daily = r.Str(), until = r.Str();
                int rerolls = r.U8(), badges = r.I32();
                int n = r.U8();
                var challenges = new List<WeeklyChallenge>(n);
                for (int i = 0; i < n; i++)
                {
                    string id = r.Str(), kind = r.Str(), name = r.Str();
                    int have = r.I32(), need = r.I32();
                    int badgeReward = r.U8();
                    bool done = r.U8() == 1;
                    challenges.Add(new WeeklyChallenge(id, kind, name, have, need, badgeReward, done));
                }
                bool bonusDone = r.U8() == 1;
                int bonusBadges = r.I32();
                // The full packet is always read, but the panel is updated only when the open
                // flag is set or the panel is already visible.
                if (open || _weekly.Visible)
                {
                    _weekly.Apply(open, tab, daily, until, rerolls, badges, challenges, bonusDone, bonusBadges);
                }
                break;
            }

            case ServerOp.SpellCooldown:
            {
                string name = r.Str();
                int cooldownMs = r.I32();
                // Each ability name keeps one entry. A new packet overwrites it with (now +
                // cooldownMs, cooldownMs).
                _world.SpellReady[name] = (now + cooldownMs, cooldownMs);
                break;
            }

            case ServerOp.MapReveal:
                _minimap.RevealRect(r.U16(), r.U16(), r.U16(), r.U16());
                break;

            case ServerOp.Talents:
            {
                // Talents: mode flag, two U16 values, an I32, then a U8-counted list of id, name,
                // description, rank and maximum.
                bool promoted = r.U8() == 1;
                int free = r.U16(), total = r.U16();
                int resetCost = r.I32();
                int n = r.U8();
                var list = new List<TalentInfo>(n);
                for (int i = 0; i < n; i++)
                {
                    string id = r.Str(), name = r.Str(), desc = r.Str();
                    int rank = r.U8(), max = r.U8();
                    list.Add(new TalentInfo(id, name, desc, rank, max));
                }
                _talents.Open(promoted, free, total, resetCost, list);
                break;
            }

            case ServerOp.Reputation:
            {
                int n = r.U8();
                var factions = new List<FactionRep>(n);
                for (int i = 0; i < n; i++)
                {
                    string fid = r.Str(), fname = r.Str(), color = r.Str(), heraldry = r.Str();
                    int score = r.I32();
                    int level = r.U8();
                    string title = r.Str();
                    int cur = r.I32(), next = r.I32();
                    string reward = r.Str(), representative = r.Str();
                    string city = r.Str(), rival = r.Str();
                    // The color string is parsed by Godot's Color constructor.
                    factions.Add(new FactionRep(fid, fname, new Color(color), heraldry, score, level,
                        title, cur, next, reward, representative, city, rival));
                }
                // A final U16 follows the faction list and is read as the second argument to Open.
                _reputation.Open(factions, r.U16());
                break;
            }

            case ServerOp.RecipeBook:
            {
                // One (level, progress) pair per craft skill, then the recipes.
                var skills = new (int, int)[Rules.CraftSkills.Length];
                for (int i = 0; i < skills.Length; i++)
                {
                    skills[i] = (r.U16(), r.U8());
                }
                int n = r.U16();
                var recipes = new List<CraftRecipe>(n);
                for (int i = 0; i < n; i++)
                {
                    string key = r.Str();
                    int prof = r.U8();
                    bool have = r.U8() == 1;
                    ushort recipeOut = r.U16();
                    int outAmt = r.U16(), minSkill = r.U16();
                    int qualityPct = r.U8();
                    string facility = r.Str();
                    int ingN = r.U8();
                    var ing = new List<(ushort, int)>(ingN);
                    for (int j = 0; j < ingN; j++)
                    {
                        ing.Add((r.U16(), r.U16()));
                    }
                    // Book recipes take their profession, ownership and minimum skill from the
                    // packet, with 0 in the fail-percent position.
                    recipes.Add(new CraftRecipe(key, prof, have, recipeOut, outAmt, minSkill, 0, qualityPct, facility, ing));
                }
                _recipeBook.Open(skills, recipes);
                break;
            }

            case ServerOp.OpenBags:
            {
                int n = r.U8();
                _savedBags = new List<(int, int, int)>(n);
                for (int i = 0; i < n; i++)
                {
                    // Bag ids are signed but sent as U16, so the cast restores negatives: 65535
                    // becomes -1.
                    _savedBags.Add(((short)r.U16(), r.U8(), r.U8())); // signed ids travel as U16
                }
                break;
            }

            case ServerOp.BestiaryTrack:
            {
                int n = r.U8();
                var list = new List<(ushort, int)>(n);
                for (int i = 0; i < n; i++)
                {
                    list.Add((r.U16(), r.I32()));
                }
                // The same list updates the tracker and the bestiary's tracked set. The set is
                // cleared first, so ids missing from the packet stop being tracked.
                _tracker.SetTracked(list);
                _bestiary.Tracked.Clear();
                foreach ((ushort tid, int _) in list)
                {
                    _bestiary.Tracked.Add(tid);
                }
                _bestiary.TrackedChanged();
                break;
            }

            case ServerOp.Bestiary:
            {
                int n = r.U16();
                var kills = new List<(ushort, int)>();
                for (int i = 0; i < n; i++)
                {
                    kills.Add((r.U16(), r.I32()));
                }
                // Kills are handed over and the bestiary is opened every time this arrives.
                _bestiary.SetKills(kills);
                _bestiary.Visible = true;
                break;
            }

            case ServerOp.ShowText:
            {
                string title = r.Str();
                string body = r.Str();
                _textPanel.Show(title, body);
                break;
            }

            case ServerOp.TileEffect:
            {
                int sx = r.U16(), sy = r.U16();
                var kind = (SpellFx)r.U8();
                // The effect is placed at tile * 32 pixels, lifted by the tile's elevation.
                // Without a map the elevation is 0.
                var fxZ = _world.Map?.ElevationAt(sx, sy) ?? 0;
                var fxPos = new Vector2(sx, sy) * Entity.TileSize + Entity.Lift(fxZ);
                _world.SpellEffects.Add((0, kind, now, fxPos));
                _audio.OnSpellFx(kind, sx, sy);
                break;
            }

            case ServerOp.SpellEffect:
            {
                int fxId = r.I32();
                var kind = (SpellFx)r.U8();
                if (_world.Entities.TryGetValue(fxId, out Entity? fxE))
                {
                    _audio.OnSpellFx(kind, fxE.X, fxE.Y); // creatures cast spells too
                    // Shot, Diamond, Gift and Stun effects on creatures start 300 ms later than
                    // the others, and use the creature's current pixel position.
                    _world.SpellEffects.Add((fxId, kind, kind is SpellFx.Shot or SpellFx.Diamond
                        or SpellFx.Gift or SpellFx.Stun ? now + 300 : now, fxE.PixelPos(now)));
                }
                break;
            }

            case ServerOp.Skills:
            {
                int n = r.U8();
                for (int i = 0; i < n; i++)
                {
                    int slot = r.U8(), lvl = r.U16(), pct = r.U8();
                    // Skill slots outside the Skills array are read and dropped.
                    if (slot < _world.Skills.Length)
                    {
                        _world.Skills[slot] = (lvl, pct);
                    }
                }
                // Optional skill bonuses (older servers omit them)
                for (int i = 0; i < n && r.Remaining >= 2; i++)
                {
                    int bonus = (short)r.U16();
                    if (i < _world.SkillBonus.Length)
                    {
                        _world.SkillBonus[i] = bonus;
                    }
                }
                break;
            }

            case ServerOp.NpcDialog:
            {
                int npcId = r.I32();
                string npcName = r.Str();
                string intro = r.Str();
                bool dialogClose = r.U8() == 1;
                int btnCount = r.U8();
                var buttons = new List<string>(btnCount);
                for (int i = 0; i < btnCount; i++)
                {
                    buttons.Add(r.Str());
                }
                var actions = new List<(int, int, int, int)>(btnCount);
                // Each action is three I32 values plus a U8, which is 13 bytes per button, so 3
                // buttons need 39 bytes. Otherwise the actions list stays empty.
                if (r.Remaining >= btnCount * 13) // older servers omit actions + marks
                {
                    for (int i = 0; i < btnCount; i++)
                    {
                        actions.Add((r.I32(), r.I32(), r.I32(), r.U8()));
                    }
                }
                var marks = new List<int>(btnCount);
                // Marks are one byte per button. If they are absent, the marks list stays empty.
                if (r.Remaining >= btnCount) // older servers omit marks
                {
                    for (int i = 0; i < btnCount; i++)
                    {
                        marks.Add(r.U8());
                    }
                }
                if (dialogClose)
                {
                    // A close message only closes the dialog if it belongs to the same NPC, so a
                    // late close cannot dismiss another NPC's conversation.
                    if (_dialog.NpcId == npcId)
                    {
                        _dialog.Close();
                    }
                }
                else
                {
                    _dialog.ShowDialog(npcId, npcName, intro, buttons, actions, marks);
                    AddChatLine(ChatChannel.Say, npcName, intro); // appears in the chat log once
                }
                break;
            }

            case ServerOp.Buildings:
                // The building list is replaced. Each building is four U16 values and two U8
                // values.
                _world.Buildings.Clear();
                int bCount = r.U8();
                for (int i = 0; i < bCount; i++)
                {
                    _world.Buildings.Add(new Building(r.U16(), r.U16(), r.U16(), r.U16(), r.U8(), r.U8()));
                }
                // Optional wall plots.
                _world.PlainWallPlots.Clear();
                if (r.Remaining > 0)
                {
                    int pCount = r.U8();
                    for (int i = 0; i < pCount; i++)
                    {
                        _world.PlainWallPlots.Add((r.U16(), r.U16(), r.U16(), r.U16()));
                    }
                }
                break;

            case ServerOp.Logout:
            {
                string why = r.Str();
                // A trailing flag of 1 keeps the connection and returns to a busy character select
                // showing the reason. Otherwise the connection is closed and the login form shows
                // the reason.
                if (r.Remaining > 0 && r.U8() == 1)
                {
                    // Character select stays.
                    ShowLogin(why);
                    _loginForm.Visible = false;
                    _charSelect.Visible = true;
                    _charSelect.SetBusy(true);
                    _charSelect.ShowError(why);
                }
                else
                {
                    _net?.Dispose();
                    _net = null;
                    ShowLogin(why);
                }
                break;
            }

            case ServerOp.WorldEvent:
            {
                _worldEvent = r.U8();
                // The event end is GetTicksMsec plus the I32 duration in ms.
                _eclipseEnd = (double)Godot.Time.GetTicksMsec() + r.I32();
                if (r.Remaining >= 1)
                {
                    r.U8(); // unused flag byte
                }
                break;
            }

            case ServerOp.TimeOfDay:
                _world.Night = r.U8() == 1;
                // The seconds until the next day/night change become an absolute tick time: 90
                // gives now + 90000. It is stored both locally and on the world.
                _nightChangeAt = Godot.Time.GetTicksMsec() + r.U16() * 1000.0;
                _world.PhaseChangeAt = _nightChangeAt;
                break;

            case ServerOp.Storage:
                {
                    // The item list is always read. Storage is null whenever the container is
                    // closed, which other cases check before refreshing.
                    bool open = r.U8() == 1;
                    int sn = r.U16();
                    var items = new ItemSlotData[sn];
                    for (int i = 0; i < sn; i++)
                    {
                        items[i] = new ItemSlotData { Id = r.U16(), Count = r.U16() };
                    }
                    _world.Storage = open ? items : null;
                    _storage.Visible = open;
                    if (open)
                    {
                        _storage.Refresh(_world);
                    }
                    break;
                }

            case ServerOp.BagView:
                {
                    if (r.U8() == 0)
                    {
                        _bagView.Visible = false;
                    }
                    else
                    {
                        // The bag's id travels as U16 and its depth as a single byte.
                        int bagId = r.U16(), depth = r.U8();
                        int n = r.U16();
                        var items = new ItemSlotData[n];
                        for (int i = 0; i < n; i++)
                        {
                            items[i] = new ItemSlotData { Id = r.U16(), Count = r.U16() };
                        }
                        // The bag view is placed 8 pixels to the right of the storage panel when
                        // that is visible, and otherwise at the storage panel's left edge.
                        _bagView.OffsetLeft = _storage.OffsetLeft + (_storage.Visible ? _storage.Size.X + 8 : 0);
                        _bagView.Show(bagId, depth, items);
                    }
                    break;
                }

            case ServerOp.Death:
                // Death closes every container, dialog and target before showing the death screen
                // with the server's text.
                _bagView.Visible = false; // an open remote container dies with its owner
                _storage.Visible = false; // tile reference is stale after respawn
                _world.Storage = null;
                _dialog.Close();
                _world.TargetId = 0;
                _death.ShowDeath(r.Str());
                _audio.OnDeath();
                if (_screenshotPath is not null)
                {
                    // A pending screenshot is moved to 600 ms after death.
                    _screenshotAt = now + 600; // the death fx is up by now
                }
                break;
        }
    }
}
