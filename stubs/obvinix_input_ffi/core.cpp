// Stands in for the maker's input core (obvinix_input_ffi), written from its callers in src/
// (ObviNixInput, CoreConstants, CoreKeys, ModifierBits, ProfileActions, WinShortcuts, Shortcuts,
// KeyPlanning, WireV2, TwoFingerRouter). This part: the ABI, vocabularies and constants, US key
// tables, modifiers, shortcuts and the guard, the wire codec and the two-finger router.
#include "core.h"
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <mutex>

// ---- arguments -----------------------------------------------------------------------------

const json& need(const json& a, const char* name)
{
    auto it = a.find(name);
    if (it == a.end() || it->is_null()) fail("badArguments", std::string("missing ") + name);
    return *it;
}

std::string needStr(const json& a, const char* name)
{
    auto& v = need(a, name);
    if (!v.is_string()) fail("badArguments", std::string(name) + " must be a string");
    return v.get<std::string>();
}

long long needInt(const json& a, const char* name)
{
    auto& v = need(a, name);
    if (!v.is_number_integer()) fail("badArguments", std::string(name) + " must be an integer");
    return v.get<long long>();
}

json opt(const json& a, const char* name)
{
    auto it = a.find(name);
    return it == a.end() ? json() : *it;
}

static std::string platformArg(const json& a, const char* name)
{
    auto p = needStr(a, name);
    if (p != "windows" && p != "mac") fail("badArguments", std::string(name) + " must be windows or mac, not " + p);
    return p;
}

static int codePoints(const std::string& s)
{
    int n = 0;
    for (unsigned char b : s) n += (b & 0xC0) != 0x80;
    return n;
}

// ---- vocabularies and constants -----------------------------------------------------------

static const json kNoticeCodes = {"captureWindowClosed", "captureFellBack", "captureFailed", "keyUnavailable",
                                  "gestureFallback", "displayAsleep", "computerLocked"};

const json& vocabularies()
{
    static const json v = {
        {"gestureDelivery", {"native", "shortcuts", "scroll"}},
        {"panDelivery", {"scroll", "middleDrag", "spaceDrag"}},
        {"actionType", {"shortcut", "text", "click", "hold", "pad", "none"}},
        {"keyColor", {"red", "blue", "green", "amber", "purple", "neutral"}},
        {"mouseButton", {"left", "right", "middle"}},
        {"padAction", {"eraserToggle", "previousTool", "hover", "toggleControls", "keyboard", "fit",
                       "zoomViewReset", "undo", "redo"}},
    };
    return v;
}

bool inVocab(const char* vocabulary, const std::string& value)
{
    for (auto& x : vocabularies().at(vocabulary))
        if (x == value) return true;
    return false;
}

const json& constants()
{
    static const json c = [] {
        json c = {
            // Bundled presets are older than any edit, and migrated profiles sit just after them, so
            // a user's own change always wins the stale check.
            {"presetUpdatedAt", "2000-01-01T00:00:00Z"},
            {"migratedUpdatedAt", "2000-01-01T00:00:01Z"},
            {"everyOtherAppKey", "*"},
        };
        const char* sides[] = {"Left", "Right"};
        const char* mods[] = {"Control", "Shift", "Option", "Command"};
        for (int s = 0; s < 2; s++)
            for (int m = 0; m < 4; m++) c[std::string("hid") + sides[s] + mods[m]] = 0xE0 + s * 4 + m;
        for (auto& code : kNoticeCodes)
        {
            auto n = code.get<std::string>();
            c["notice" + std::string(1, (char)toupper(n[0])) + n.substr(1)] = n;
        }
        return c;
    }();
    return c;
}

std::string constText(const char* name) { return constants().at(name).get<std::string>(); }

// ---- US key tables --------------------------------------------------------------------------

struct UsKey { int hid; char plain, shifted; bool extended; };

static const std::vector<UsKey>& usKeys()
{
    static const std::vector<UsKey> t = [] {
        std::vector<UsKey> t;
        for (int i = 0; i < 26; i++) t.push_back({0x04 + i, char('a' + i), char('A' + i), false});
        for (int i = 0; i < 10; i++) t.push_back({0x1E + i, "1234567890"[i], "!@#$%^&*()"[i], false});
        const char* punct = "-_=+[{]}\\|";
        for (int i = 0; i < 5; i++) t.push_back({0x2D + i, punct[2 * i], punct[2 * i + 1], false});
        const char* more = ";:'\"`~,<.>/?";
        for (int i = 0; i < 6; i++) t.push_back({0x33 + i, more[2 * i], more[2 * i + 1], false});
        // Keypad and the ISO key beside left Shift: only for an extended lookup.
        const char* pad = "/*-+";
        for (int i = 0; i < 4; i++) t.push_back({0x54 + i, pad[i], 0, true});
        for (int i = 0; i < 9; i++) t.push_back({0x59 + i, char('1' + i), 0, true});
        t.push_back({0x62, '0', 0, true});
        t.push_back({0x63, '.', 0, true});
        t.push_back({0x64, '\\', '|', true});
        t.push_back({0x67, '=', 0, true});
        return t;
    }();
    return t;
}

// The US main-block key that types a character: {hid, shift}, or null.
static json usKeyFor(const std::string& c)
{
    if (c.size() != 1) return nullptr;
    char ch = c[0];
    if (ch == ' ') return {{"hid", 0x2C}, {"shift", false}};
    if (ch == '\n' || ch == '\r') return {{"hid", 0x28}, {"shift", false}};
    if (ch == '\t') return {{"hid", 0x2B}, {"shift", false}};
    for (auto& k : usKeys())
        if (!k.extended && (k.plain == ch || k.shifted == ch)) return {{"hid", k.hid}, {"shift", k.shifted == ch}};
    return nullptr;
}

struct Named { std::string name; int hid; };

static const std::vector<Named>& namedKeys()
{
    static const std::vector<Named> t = [] {
        std::vector<Named> t = {
            {"escape", 0x29}, {"tab", 0x2B}, {"return", 0x28}, {"backspace", 0x2A}, {"delete", 0x4C},
            {"space", 0x2C}, {"left", 0x50}, {"right", 0x4F}, {"up", 0x52}, {"down", 0x51}, {"home", 0x4A},
            {"end", 0x4D}, {"pageUp", 0x4B}, {"pageDown", 0x4E}, {"insert", 0x49}, {"capsLock", 0x39},
            {"keypadPlus", 0x57}, {"keypadMinus", 0x56}, {"keypadMultiply", 0x55}, {"keypadDivide", 0x54},
            {"keypadDecimal", 0x63}, {"keypadEnter", 0x58}, {"help", 0x75}, {"menu", 0x76}};
        for (int i = 0; i < 24; i++) t.push_back({"f" + std::to_string(i + 1), i < 12 ? 0x3A + i : 0x68 + i - 12});
        for (int i = 0; i <= 9; i++) t.push_back({"keypad" + std::to_string(i), i == 0 ? 0x62 : 0x58 + i});
        t.push_back({"keypadEquals", 0x67});
        return t;
    }();
    return t;
}

static bool isNamed(const std::string& n)
{
    for (auto& k : namedKeys())
        if (n == k.name) return true;
    return false;
}

json canonKey(const json& key, const std::string& where)
{
    if (!key.is_object()) fail("invalidField", where + ": a key is an object");
    json out = json::object();
    if (auto c = opt(key, "char"); !c.is_null())
    {
        if (!c.is_string() || codePoints(c.get<std::string>()) != 1)
            fail("invalidField", where + ".char: one character");
        out["char"] = c;
    }
    if (auto n = opt(key, "named"); !n.is_null())
    {
        if (!n.is_string() || !isNamed(n.get<std::string>())) fail("invalidField", where + ".named: not a key name: " + n.dump());
        out["named"] = n;
    }
    if (auto h = opt(key, "hid"); !h.is_null())
    {
        if (!h.is_number_integer() || h.get<long long>() < 1 || h.get<long long>() > 0xFFFF)
            fail("invalidField", where + ".hid: a HID usage 1-65535");
        out["hid"] = h;
    }
    if (out.empty()) fail("invalidField", where + ": needs char, named or hid");
    return out;
}

// ---- modifiers ------------------------------------------------------------------------------

static int storedArg(const json& v, const char* what)
{
    if (!v.is_number_integer() || v.get<long long>() < 0 || v.get<long long>() > 31)
        fail("badArguments", std::string(what) + " must be a modifier set 0-31");
    return v.get<int>();
}

// Stored: Shift 1, Control 2, Option 4, Command 8, PlatformKey 16. Literal (ModifierBits): Shift 1,
// Control 2, Option 4, Command 8. On Windows Command is Ctrl and the platform key the Win key; on
// the Mac both are Command.
int resolveModifiers(long long stored, const std::string& platform)
{
    int lit = int(stored & 7);
    if (stored & 8) lit |= platform == "windows" ? 2 : 8;
    if (stored & 16) lit |= 8;
    return lit;
}

static bool makesShortcuts(int literal, const std::string& platform)
{
    return (literal & (platform == "windows" ? (2 | 4 | 8) : (2 | 8))) != 0;
}

static std::string modifierLabel(int stored, const std::string& host)
{
    int lit = resolveModifiers(stored, host);
    std::string out;
    if (host == "mac")
    {
        const char* marks[] = {"\u2303", "\u2325", "\u21E7", "\u2318"};  // Control Option Shift Command
        int bits[] = {2, 4, 1, 8};
        for (int i = 0; i < 4; i++)
            if (lit & bits[i]) out += marks[i];
        return out;
    }
    const char* names[] = {"Ctrl", "Alt", "Shift", "Win"};
    int bits[] = {2, 4, 1, 8};
    for (int i = 0; i < 4; i++)
        if (lit & bits[i]) out += (out.empty() ? "" : "+") + std::string(names[i]);
    return out;
}

// ---- shortcuts ------------------------------------------------------------------------------

static json canonPlain(const json& s, const std::string& where)
{
    if (!s.is_object()) fail("invalidField", where + ": a shortcut is an object");
    json m = opt(s, "modifiers");
    if (!m.is_null() && (!m.is_number_integer() || m.get<long long>() < 0 || m.get<long long>() > 31))
        fail("invalidField", where + ".modifiers: a modifier set 0-31");
    return {{"key", canonKey(opt(s, "key"), where + ".key")}, {"modifiers", m.is_null() ? 0 : m.get<int>()}};
}

// {key, modifiers, hosts?}: hosts holds per-host variants that replace the base on that host.
json canonShortcut(const json& shortcut, const std::string& where)
{
    json out = canonPlain(shortcut, where);
    json hosts = opt(shortcut, "hosts");
    if (hosts.is_null()) return out;
    if (!hosts.is_object()) fail("invalidField", where + ".hosts: an object of host variants");
    json h = json::object();
    for (auto& [host, v] : hosts.items())
    {
        if (host != "windows" && host != "mac") fail("invalidField", where + ".hosts: unknown host " + host);
        h[host] = canonPlain(v, where + ".hosts." + host);
    }
    if (!h.empty()) out["hosts"] = h;
    return out;
}

json shortcutForHost(const json& shortcut, const std::string& host)
{
    json c = canonShortcut(shortcut, "shortcut");
    if (c.contains("hosts") && c["hosts"].contains(host)) return c["hosts"][host];
    c.erase("hosts");
    return c;
}

// A stored shortcut as the key message a host sends: literal modifiers for that host.
json keyMessage(const json& shortcut, const std::string& host)
{
    json s = shortcutForHost(shortcut, host);
    return {{"key", s["key"]}, {"modifiers", resolveModifiers(s["modifiers"].get<int>(), host)}, {"phase", "tap"},
            {"repeat", false}};
}

static bool hasHostOverrides(const json& shortcut)
{
    json c = canonShortcut(shortcut, "shortcut");
    if (!c.contains("hosts")) return false;
    json base = {{"key", c["key"]}, {"modifiers", c["modifiers"]}};
    for (auto& [host, v] : c["hosts"].items())
        if (v != base) return true;
    return false;
}

static json withHostEdit(const json& shortcut, const json& replacement, const std::string& host)
{
    json c = canonShortcut(shortcut, "shortcut");
    json r = shortcutForHost(replacement, host);
    // A shortcut without variants has nothing to keep: the replacement is the whole shortcut.
    if (!c.contains("hosts")) return r;
    c["hosts"][host] = r;
    return c;
}

static json canonKeyMessage(const json& m, const std::string& where)
{
    if (!m.is_object()) fail("invalidField", where + ": an object");
    json out = canonPlain(m, where);
    json phase = opt(m, "phase"), repeat = opt(m, "repeat");
    if (!phase.is_null() && phase != "down" && phase != "up" && phase != "tap")
        fail("invalidField", where + ".phase: down, up or tap, not " + phase.dump());
    if (!repeat.is_null() && !repeat.is_boolean()) fail("invalidField", where + ".repeat: a boolean");
    out["phase"] = phase.is_null() ? json("tap") : phase;
    out["repeat"] = repeat.is_null() ? json(false) : repeat;
    return out;
}

static char fold(char c) { return c >= 'A' && c <= 'Z' ? char(c + 32) : c; }

static bool sameChar(const std::string& a, const std::string& b)
{
    if (a.size() != b.size()) return false;
    for (size_t i = 0; i < a.size(); i++)
        if (fold(a[i]) != fold(b[i])) return false;
    return true;
}

// A character the layout lacks may go by its US key, unless that key with these modifiers does
// something else here: with shortcut modifiers, a letter or digit key fires another shortcut;
// without them, a key that types another character types the wrong text.
static json guard(const json& a)
{
    json msg = canonKeyMessage(need(a, "message"), "message");
    const json& res = need(a, "resolution");
    if (!res.is_object()) fail("badArguments", "resolution must be an object");
    auto platform = platformArg(a, "platform");
    json layout = opt(a, "layoutName");
    if (opt(res, "foundOnLayout") == true) return {{"post", true}, {"useHid", false}};
    const json& key = msg["key"];
    std::string ch = key.value("char", "");
    // Going by the US key means sending the message's own HID: without one there is nothing to go by.
    json hid = opt(key, "hid");
    json mods = opt(res, "modifiers");
    int literal = mods.is_number_integer() ? mods.get<int>() : msg["modifiers"].get<int>();
    json types = opt(res, "fallbackTypes");
    std::string typed = types.is_string() ? types.get<std::string>() : "";
    bool conflict;
    if (makesShortcuts(literal, platform))
        conflict = typed.size() == 1 && isalnum((unsigned char)typed[0]) && !sameChar(typed, ch);
    else
        conflict = !typed.empty() && !sameChar(typed, ch);
    if (!hid.is_null() && !conflict) return {{"post", true}, {"useHid", true}};
    json params = {{"key", !ch.empty() ? ch : key.value("named", std::to_string(key.value("hid", 0)))},
                   {"layout", layout.is_string() ? layout : json("")}};
    return {{"post", false}, {"useHid", false}, {"notice", {{"code", constText("noticeKeyUnavailable")}, {"params", params}}}};
}

// ---- wire -----------------------------------------------------------------------------------

static const json kPhases = {"began", "changed", "ended", "cancelled"};

static bool isPhase(const json& p)
{
    for (auto& x : kPhases)
        if (x == p) return true;
    return false;
}

static json wireDecode(const std::string& type, json body)
{
    if (body.is_string())
    {
        body = json::parse(body.get<std::string>(), nullptr, false);
        if (body.is_discarded()) fail("invalidJson", type + ": the body is not JSON");
    }
    if (type == "keyShortcut") return canonKeyMessage(body, type);
    if (type == "serverNotices")
    {
        if (!body.is_array()) fail("invalidField", type + ": an array of notices");
        json out = json::array();
        for (size_t i = 0; i < body.size(); i++)
        {
            auto where = type + "[" + std::to_string(i) + "]";
            json code = body[i].is_object() ? opt(body[i], "code") : json();
            bool known = false;
            for (auto& c : kNoticeCodes) known |= c == code;
            if (!known) fail("invalidField", where + ".code: not a notice code: " + code.dump());
            json params = opt(body[i], "params");
            if (params.is_null()) params = json::object();
            if (!params.is_object()) fail("invalidField", where + ".params: an object");
            for (auto& [k, v] : params.items())
                if (!v.is_string()) fail("invalidField", where + ".params." + k + ": a string");
            out.push_back({{"code", code}, {"params", params}});
        }
        return out;
    }
    if (!body.is_object()) fail("invalidField", type + ": the body is an object");
    if (type == "text")
    {
        json text = opt(body, "text"), before = opt(body, "replaceBefore");
        if (!text.is_string()) fail("invalidField", "text.text: a string");
        if (!before.is_null() && (!before.is_number_integer() || before.get<long long>() < 0))
            fail("invalidField", "text.replaceBefore: a count of 0 or more");
        return {{"text", text}, {"replaceBefore", before.is_null() ? 0LL : before.get<long long>()}};
    }
    if (type == "twoFinger")
    {
        json phase = opt(body, "phase"), t = opt(body, "translation");
        if (!isPhase(phase)) fail("invalidField", "twoFinger.phase: began, changed, ended or cancelled");
        json out = {{"phase", phase}};
        for (const char* f : {"magnification", "rotation"})
        {
            json v = opt(body, f);
            if (!v.is_null() && !v.is_number()) fail("invalidField", std::string("twoFinger.") + f + ": a number");
            out[f] = v.is_null() ? 0.0 : v.get<double>();
        }
        if (!t.is_null() && !(t.is_array() && t.size() == 2 && t[0].is_number() && t[1].is_number()))
            fail("invalidField", "twoFinger.translation: [dx, dy]");
        out["translation"] = t.is_null() ? json{0.0, 0.0} : json{t[0].get<double>(), t[1].get<double>()};
        return out;
    }
    if (type == "snapshotRequest")
    {
        if (opt(body, "request") != "snapshot") fail("invalidField", "snapshotRequest.request: snapshot");
        return {{"request", "snapshot"}};
    }
    fail("unknownType", "no message type " + type);
}

static json messageTypes()
{
    json t = json::object();
    const char* names[] = {"hello", "video", "pen", "touch", "twoFinger", "keyShortcut", "text", "layoutInfo",
                           "profileSnapshot", "profileChange", "snapshotRequest", "serverNotices", "hostStats"};
    for (int i = 0; i < 13; i++) t[names[i]] = i + 1;
    return t;
}

// ---- the two-finger router ------------------------------------------------------------------

struct Router : CoreObj
{
    bool open = false, native = false, scroll = false, zoomScroll = false;
    std::string drag;  // the via of an open pan drag
    double zoom = 0, turn = 0;
    json unavailable = json::array();

    json endings(const std::string& phase)
    {
        json out = json::array();
        if (native) out.push_back({{"gestureEnd", true}, {"phase", phase}});
        if (scroll) out.push_back({{"scroll", {0.0, 0.0}}, {"phase", phase}});
        if (zoomScroll) out.push_back({{"zoomScroll", 0.0}, {"phase", phase}});
        if (!drag.empty()) out.push_back({{"panDrag", {0.0, 0.0}}, {"via", drag}, {"phase", phase}});
        *this = Router();
        return out;
    }

    // Whole steps of an accumulated amount become the profile's key fallbacks; a missing fallback
    // is reported once per gesture.
    void steps(double& acc, double step, const char* up, const char* down, const json& fallbacks,
               const std::string& host, json& out)
    {
        while (std::fabs(acc) >= step)
        {
            const char* kind = acc > 0 ? up : down;
            acc -= acc > 0 ? step : -step;
            json f = fallbacks.is_object() ? opt(fallbacks, kind) : json();
            if (!f.is_null()) out.push_back({{"shortcut", true}, {"message", keyMessage(f, host)}});
            else if (std::find(unavailable.begin(), unavailable.end(), kind) == unavailable.end())
            {
                unavailable.push_back(kind);
                out.push_back({{"fallbackUnavailable", kind}});
            }
        }
    }

    json handle(const json& a)
    {
        json m = wireDecode("twoFinger", need(a, "message"));
        json d = opt(a, "delivery"), p = opt(a, "pan"), s = opt(a, "panScale"), h = opt(a, "host");
        std::string delivery = d.is_null() ? "native" : d.is_string() ? d.get<std::string>() : "";
        std::string pan = p.is_null() ? "scroll" : p.is_string() ? p.get<std::string>() : "";
        if (!inVocab("gestureDelivery", delivery)) fail("badArguments", "delivery is not a gesture delivery: " + d.dump());
        if (!inVocab("panDelivery", pan)) fail("badArguments", "pan is not a pan delivery: " + p.dump());
        if (!s.is_null() && !s.is_number()) fail("badArguments", "panScale must be a number");
        std::string host = h.is_null() ? "windows" : platformArg(a, "host");
        json fallbacks = opt(a, "fallbacks");
        double scale = s.is_null() ? 1.0 : s.get<double>();
        std::string phase = m["phase"];
        double mag = m["magnification"], rot = m["rotation"], dx = m["translation"][0], dy = m["translation"][1];
        json defaults = profileDefaults(json::object());
        json out = json::array();
        open = true;
        if (delivery == "native" && (mag != 0 || rot != 0))
        {
            if (!native) out.push_back({{"gestureBegin", true}, {"phase", "began"}});
            native = true;
            if (mag != 0) out.push_back({{"magnify", mag}, {"phase", phase}});
            if (rot != 0) out.push_back({{"rotate", rot}, {"phase", phase}});
        }
        if (delivery == "scroll" && mag != 0)
        {
            zoomScroll = true;
            out.push_back({{"zoomScroll", mag}, {"phase", phase}});
        }
        if (delivery != "native")
        {
            // Scrolling can't rotate, so under scroll delivery rotation goes by the key fallbacks.
            if (delivery == "shortcuts") zoom += mag;
            turn += rot;
            steps(zoom, defaults["zoomStep"], "zoomIn", "zoomOut", fallbacks, host, out);
            steps(turn, defaults["rotateStepDegrees"], "rotateRight", "rotateLeft", fallbacks, host, out);
        }
        if (dx != 0 || dy != 0)
        {
            json delta = {dx * scale, dy * scale};
            if (pan == "scroll")
            {
                scroll = true;
                out.push_back({{"scroll", delta}, {"phase", phase}});
            }
            else
            {
                if (!drag.empty() && drag != pan)
                    out.push_back({{"panDrag", {0.0, 0.0}}, {"via", drag}, {"phase", "ended"}});
                drag = pan;
                out.push_back({{"panDrag", delta}, {"via", pan}, {"phase", phase}});
            }
        }
        if (phase == "ended" || phase == "cancelled")
            for (auto& e : endings(phase)) out.push_back(e);
        return out;
    }

    json finish(const json& a)
    {
        json p = opt(a, "phase");
        std::string phase = p.is_null() ? "cancelled" : p.is_string() ? p.get<std::string>() : "";
        if (!isPhase(phase)) fail("badArguments", "phase is not a gesture phase: " + p.dump());
        return open ? endings(phase) : json::array();
    }
};

// ---- handles --------------------------------------------------------------------------------

std::map<long long, std::unique_ptr<CoreObj>>& handles()
{
    static std::map<long long, std::unique_ptr<CoreObj>> h;
    return h;
}

json newHandle(std::unique_ptr<CoreObj> o)
{
    static long long next = 0;
    handles()[++next] = std::move(o);
    return {{"handle", next}};
}

// ---- dispatch -------------------------------------------------------------------------------

static json dispatch(const std::string& method, const json& a)
{
    if (method == "version") return {{"crate", "obvinix-input 1.0.0 (stand-in)"}, {"inputModel", "v2"}};
    if (method == "constants") return constants();
    if (method == "profile.vocabularies") return vocabularies();
    if (method == "handle.release") return handles().erase(needInt(a, "handle")) > 0;
    if (method == "keys.isModifierHid")
    {
        auto h = needInt(a, "hid");
        return h >= 0xE0 && h <= 0xE7;
    }
    if (method == "keys.usKey") return usKeyFor(needStr(a, "character"));
    if (method == "keys.usKeyForHid")
    {
        auto hid = needInt(a, "hid");
        bool extended = opt(a, "extended") == true;
        for (auto& k : usKeys())
            if (k.hid == hid && (extended || !k.extended)) return std::string(1, k.plain);
        return nullptr;
    }
    if (method == "keys.namedKeyForHid")
    {
        auto hid = needInt(a, "hid");
        if (hid == 0x65) return "menu";  // the Application key
        for (auto& k : namedKeys())
            if (k.hid == hid) return k.name;
        return nullptr;
    }
    if (method == "keys.names")
    {
        json names = json::array();
        for (auto& k : namedKeys()) names.push_back(k.name);
        return names;
    }
    if (method == "modifiers.resolve")
        return resolveModifiers(storedArg(need(a, "stored"), "stored"), platformArg(a, "platform"));
    if (method == "modifiers.makesShortcuts")
        return makesShortcuts(storedArg(need(a, "literal"), "literal"), platformArg(a, "platform"));
    if (method == "modifiers.label")
        return modifierLabel(storedArg(need(a, "modifiers"), "modifiers"), platformArg(a, "host"));
    if (method == "shortcuts.forHost") return shortcutForHost(need(a, "shortcut"), platformArg(a, "host"));
    if (method == "shortcuts.hasHostOverrides") return hasHostOverrides(need(a, "shortcut"));
    if (method == "shortcuts.withHostEdit")
        return withHostEdit(need(a, "shortcut"), need(a, "replacement"), platformArg(a, "host"));
    if (method == "shortcuts.undo")
        return keyMessage({{"key", {{"char", "z"}, {"hid", 0x1D}}}, {"modifiers", 8}}, platformArg(a, "platform"));
    if (method == "shortcuts.redo")
    {
        json app = opt(a, "appKey");
        auto platform = platformArg(a, "platform");
        return keyMessage(redoFallback(app.is_string() ? app.get<std::string>() : "", opt(a, "profile"), platform),
                          platform);
    }
    if (method == "shortcuts.guard") return guard(a);
    if (method == "wire.decode") return wireDecode(needStr(a, "type"), need(a, "json"));
    if (method == "wire.isSnapshotRequest")
    {
        try { wireDecode("snapshotRequest", need(a, "json")); return true; }
        catch (const CoreError&) { return false; }
    }
    if (method == "wire.capabilities") return {"video", "pen", "touch", "keys", "text", "profiles", "notices"};
    if (method == "wire.noticeCodes") return kNoticeCodes;
    if (method == "wire.messageTypes") return messageTypes();
    if (method == "twoFingerRouter.new") return newHandle(std::make_unique<Router>());
    if (method == "twoFingerRouter.handle") return handleOf<Router>(a).handle(a);
    if (method == "twoFingerRouter.finish") return handleOf<Router>(a).finish(a);
    bool handled = false;
    json r = profilesCall(method, a, handled);
    if (!handled) fail("unknownMethod", "no method " + method);
    return r;
}

// ---- ABI ------------------------------------------------------------------------------------

extern "C" {

uint32_t obvinix_input_abi_version() { return 1; }

// Every failure, whatever its kind, becomes an error envelope: nothing escapes the boundary.
char* obvinix_input_call(const char* method, const char* argsJson)
{
    static std::mutex gate;
    json envelope = json::object();
    try
    {
        std::lock_guard<std::mutex> lock(gate);
        if (!method) fail("badArguments", "no method");
        json a = argsJson ? json::parse(argsJson, nullptr, false) : json::object();
        if (a.is_discarded()) fail("invalidJson", "the arguments are not JSON");
        if (a.is_null()) a = json::object();
        if (!a.is_object()) fail("badArguments", "the arguments are not an object");
        envelope["ok"] = dispatch(method, a);
    }
    catch (const CoreError& e) { envelope = {{"error", {{"code", e.code}, {"message", e.what()}}}}; }
    catch (const json::exception& e) { envelope = {{"error", {{"code", "badArguments"}, {"message", e.what()}}}}; }
    catch (const std::exception& e) { envelope = {{"error", {{"code", "internal"}, {"message", e.what()}}}}; }
    catch (...) { envelope = {{"error", {{"code", "internal"}, {"message", "unknown failure"}}}}; }
    std::string text;
    try { text = envelope.dump(-1, ' ', false, json::error_handler_t::replace); }
    catch (...) { text = R"({"error":{"code":"internal","message":"unencodable result"}})"; }
    char* out = static_cast<char*>(std::malloc(text.size() + 1));
    if (out) std::memcpy(out, text.c_str(), text.size() + 1);
    return out;
}

void obvinix_input_free(char* result) { std::free(result); }

}
