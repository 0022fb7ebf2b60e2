// Stands in for the maker's input core (obvinix_input_ffi), written from its callers in src/
// (Profile, Core.cs's ProfileSet/PresetLibrary/ProfileDefaults, Profiles, PresetFormat,
// ProfileActions, ProfileEntry, Dialogs). This part: the profile schema, the bundled presets and
// the profile store.
#include "core.h"
#include <vector>

// ---- the schema -----------------------------------------------------------------------------
// {schema, appKey, name, aliases[], preset?, updatedAt, fallbacks{kind: shortcut},
//  gestures{slot: action}, pen{slot: action}, groups[{name, keys[{name, action, color?, repeat?}]}],
//  defaults{...}}. Decoding drops members it does not know; strict validation rejects them.

static const std::vector<std::string> kTop = {"schema", "appKey", "name", "aliases", "preset", "updatedAt",
                                              "fallbacks", "gestures", "pen", "groups", "defaults"};
static const std::vector<std::string> kGestures = {"tap2", "tap3", "tap4", "fingerPen1", "fingerPen2", "fingerPen3"};
static const std::vector<std::string> kPen = {"doubleTap", "squeeze", "lowerButton", "upperButton", "eraserEnd"};
static const std::vector<std::string> kFallbacks = {"zoomIn", "zoomOut", "rotateLeft", "rotateRight", "redo"};
static const std::vector<std::string> kTwoFinger = {"navigate", "scroll", "off"};

static bool has(const std::vector<std::string>& v, const std::string& s) { return std::find(v.begin(), v.end(), s) != v.end(); }

[[noreturn]] static void bad(const std::string& where, const std::string& what) { fail("invalidProfile", where + ": " + what); }

static const json& coreDefaults()
{
    static const json d = {{"delivery", "native"}, {"pan", "scroll"}, {"twoFinger", "navigate"},
                           {"viewZoomLocked", false}, {"followSystem", true}, {"undoCancelledStrokes", true},
                           {"barrelRollRotatesBrush", false}, {"buttonsWhileHovering", true},
                           {"rotateStepDegrees", 15.0}, {"zoomStep", 0.1}};
    return d;
}

static json canonDefaults(const json& d, bool strict)
{
    if (!d.is_object()) bad("defaults", "an object");
    json out = json::object();
    for (auto& [k, v] : d.items())
    {
        auto where = "defaults." + k;
        if (!coreDefaults().contains(k))
        {
            if (strict) bad(where, "unknown member");
            continue;
        }
        auto& like = coreDefaults()[k];
        if (like.is_boolean() ? !v.is_boolean() : like.is_string() ? !v.is_string() : !v.is_number())
            bad(where, "a " + std::string(like.type_name()));
        if ((k == "delivery" && !inVocab("gestureDelivery", v)) || (k == "pan" && !inVocab("panDelivery", v)) ||
            (k == "twoFinger" && !has(kTwoFinger, v)))
            bad(where, "not an option: " + v.dump());
        if ((k == "rotateStepDegrees" && (v <= 0 || v > 180)) || (k == "zoomStep" && (v <= 0 || v > 1)))
            bad(where, "out of range: " + v.dump());
        out[k] = like.is_number() ? json(v.get<double>()) : v;
    }
    return out;
}

static json canonAction(const json& a, const std::string& where)
{
    if (!a.is_object()) bad(where, "an action is an object");
    json t = opt(a, "type");
    if (!t.is_string() || !inVocab("actionType", t)) bad(where + ".type", "not an action type: " + t.dump());
    json out = {{"type", t}};
    auto member = [&](const char* name, auto ok, const char* what) {
        json v = opt(a, name);
        if (!ok(v)) bad(where + "." + name, what);
        out[name] = v;
    };
    if (t == "shortcut") out["shortcut"] = canonShortcut(opt(a, "shortcut"), where + ".shortcut");
    if (t == "text") member("text", [](const json& v) { return v.is_string() && !v.get<std::string>().empty(); }, "some text");
    if (t == "click") member("button", [](const json& v) { return v.is_string() && inVocab("mouseButton", v); }, "a mouse button");
    if (t == "pad") member("pad", [](const json& v) { return v.is_string() && inVocab("padAction", v); }, "a pad action");
    if (t == "hold")
        member("modifiers", [](const json& v) { return v.is_number_integer() && v >= 1 && v <= 31; }, "a modifier set 1-31");
    return out;
}

// A table keyed by name (slots, fallback kinds): unknown names are an error when strict, else dropped.
template <class F>
static json canonTable(const json& t, const std::string& where, const std::vector<std::string>& names, bool strict, F each)
{
    if (t.is_null()) return json::object();
    if (!t.is_object()) bad(where, "an object");
    json out = json::object();
    for (auto& [k, v] : t.items())
        if (has(names, k)) out[k] = each(v, where + "." + k);
        else if (strict) bad(where + "." + k, "unknown name");
    return out;
}

// ISO 8601 UTC ("2024-05-01T12:00:00Z", fraction optional) as a key that orders by time, or "".
static std::string stampKey(const std::string& s)
{
    const char* shape = "dddd-dd-ddTdd:dd:dd";
    if (s.size() < 20 || s.back() != 'Z') return "";
    for (int i = 0; i < 19; i++)
        if (shape[i] == 'd' ? !isdigit((unsigned char)s[i]) : s[i] != shape[i]) return "";
    std::string frac = s.substr(19, s.size() - 20);
    if (!frac.empty() && (frac[0] != '.' || frac.size() < 2 || frac.size() > 10)) return "";
    for (size_t i = 1; i < frac.size(); i++)
        if (!isdigit((unsigned char)frac[i])) return "";
    frac = frac.empty() ? "" : frac.substr(1);
    return s.substr(0, 19) + frac + std::string(9 - frac.size(), '0');
}

json canonProfile(const json& p, bool strict)
{
    if (!p.is_object()) fail("invalidProfile", "a profile is an object");
    try
    {
        if (strict)
            for (auto& [k, v] : p.items())
                if (!has(kTop, k)) bad(k, "unknown member");
        json schema = opt(p, "schema"), appKey = opt(p, "appKey"), name = opt(p, "name"), aliases = opt(p, "aliases"),
             preset = opt(p, "preset"), stamp = opt(p, "updatedAt"), groups = opt(p, "groups");
        if (!schema.is_null() && !schema.is_number_integer()) bad("schema", "an integer");
        if (schema.is_number_integer() && schema.get<long long>() > 1)
            fail("unsupportedVersion", "profile schema " + schema.dump() + " is newer than 1");
        if (!appKey.is_string() || appKey.get<std::string>().empty()) bad("appKey", "a non-empty string");
        if (!name.is_null() && !name.is_string()) bad("name", "a string");
        if (!preset.is_null() && (!preset.is_string() || preset.get<std::string>().empty())) bad("preset", "a preset name");
        if (!stamp.is_null() && (!stamp.is_string() || stampKey(stamp).empty())) bad("updatedAt", "an ISO 8601 UTC time");
        json out = {{"schema", 1}, {"appKey", appKey}, {"name", name.is_null() ? appKey : name},
                    {"updatedAt", stamp.is_null() ? json(constText("migratedUpdatedAt")) : stamp}};
        if (!preset.is_null()) out["preset"] = preset;
        json al = json::array();
        if (!aliases.is_null() && !aliases.is_array()) bad("aliases", "an array");
        for (auto& x : aliases.is_array() ? aliases : json::array())
        {
            if (!x.is_string() || x.get<std::string>().empty()) bad("aliases", "app keys");
            if (x != appKey && std::find(al.begin(), al.end(), x) == al.end()) al.push_back(x);
        }
        out["aliases"] = al;
        auto shortcut = [](const json& v, const std::string& w) { return canonShortcut(v, w); };
        out["fallbacks"] = canonTable(opt(p, "fallbacks"), "fallbacks", kFallbacks, strict, shortcut);
        out["gestures"] = canonTable(opt(p, "gestures"), "gestures", kGestures, strict, canonAction);
        out["pen"] = canonTable(opt(p, "pen"), "pen", kPen, strict, canonAction);
        out["defaults"] = opt(p, "defaults").is_null() ? json::object() : canonDefaults(p["defaults"], strict);
        json gs = json::array();
        if (!groups.is_null() && !groups.is_array()) bad("groups", "an array");
        for (size_t g = 0; groups.is_array() && g < groups.size(); g++)
        {
            auto where = "groups[" + std::to_string(g) + "]";
            const json& grp = groups[g];
            if (!grp.is_object() || !opt(grp, "name").is_string()) bad(where, "a group with a name");
            json keys = opt(grp, "keys"), ks = json::array();
            if (!keys.is_null() && !keys.is_array()) bad(where + ".keys", "an array");
            for (size_t i = 0; keys.is_array() && i < keys.size(); i++)
            {
                auto kw = where + ".keys[" + std::to_string(i) + "]";
                const json& k = keys[i];
                if (!k.is_object() || !opt(k, "name").is_string()) bad(kw, "a key with a name");
                json key = {{"name", k["name"]}, {"action", canonAction(opt(k, "action"), kw + ".action")}};
                json color = opt(k, "color"), repeat = opt(k, "repeat");
                if (!color.is_null() && !(color.is_string() && inVocab("keyColor", color))) bad(kw + ".color", "a key colour");
                if (!repeat.is_null() && !repeat.is_boolean()) bad(kw + ".repeat", "a boolean");
                if (!color.is_null()) key["color"] = color;
                if (repeat == true) key["repeat"] = true;
                ks.push_back(key);
            }
            gs.push_back({{"name", grp["name"]}, {"keys", ks}});
        }
        out["groups"] = gs;
        return out;
    }
    catch (const CoreError& e)
    {
        if (e.code == "invalidField") fail("invalidProfile", e.what());
        throw;
    }
}

json profileDefaults(const json& p)
{
    json d = coreDefaults();
    json own = p.is_object() ? opt(p, "defaults") : json();
    if (!own.is_null()) d.update(canonDefaults(own, false));
    return d;
}

json actionDefault(const std::string& slot)
{
    static const json d = {
        {"tap2", {{"type", "pad"}, {"pad", "undo"}}}, {"tap3", {{"type", "pad"}, {"pad", "redo"}}},
        {"tap4", {{"type", "pad"}, {"pad", "keyboard"}}}, {"fingerPen1", {{"type", "hold"}, {"modifiers", 1}}},
        {"fingerPen2", {{"type", "hold"}, {"modifiers", 8}}}, {"fingerPen3", {{"type", "hold"}, {"modifiers", 4}}},
        {"doubleTap", {{"type", "pad"}, {"pad", "eraserToggle"}}}, {"squeeze", {{"type", "pad"}, {"pad", "toggleControls"}}},
        {"lowerButton", {{"type", "click"}, {"button", "right"}}}, {"upperButton", {{"type", "click"}, {"button", "middle"}}},
        {"eraserEnd", {{"type", "pad"}, {"pad", "eraserToggle"}}}};
    if (!d.contains(slot)) fail("badArguments", "no action slot " + slot);
    return d[slot];
}

// ---- presets --------------------------------------------------------------------------------

static bool sameKey(const std::string& a, const std::string& b)
{
    if (a.size() != b.size()) return false;
    for (size_t i = 0; i < a.size(); i++)
        if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i])) return false;
    return true;
}

static bool ownKey(const json& p, const std::string& app)
{
    json k = p.is_object() ? opt(p, "appKey") : json();
    return k.is_string() && sameKey(k, app);
}

static bool byAlias(const json& p, const std::string& app)
{
    json al = p.is_object() ? opt(p, "aliases") : json();
    for (auto& a : al.is_array() ? al : json::array())
        if (a.is_string() && sameKey(a, app)) return true;
    return false;
}

struct Library : CoreObj { std::vector<json> presets; };

// Every other app and a few drawing apps. Shortcut modifiers are stored ones: 8 is Command, which
// is Ctrl on Windows.
static const char* kCatalogue = R"([
 {"appKey": "*", "name": "Every other app", "preset": "everyOtherApp",
  "fallbacks": {"zoomIn": {"key": {"char": "=", "hid": 46}, "modifiers": 8},
                "zoomOut": {"key": {"char": "-", "hid": 45}, "modifiers": 8}}},
 {"appKey": "org.kde.krita", "name": "Krita", "aliases": ["krita.exe"], "preset": "krita",
  "fallbacks": {"zoomIn": {"key": {"char": "=", "hid": 46}}, "zoomOut": {"key": {"char": "-", "hid": 45}},
                "rotateLeft": {"key": {"char": "4", "hid": 33}}, "rotateRight": {"key": {"char": "6", "hid": 35}},
                "redo": {"key": {"char": "z", "hid": 29}, "modifiers": 9}},
  "gestures": {"tap3": {"type": "shortcut", "shortcut": {"key": {"char": "5", "hid": 34}}}},
  "groups": [{"name": "Tools", "keys": [
    {"name": "Brush", "action": {"type": "shortcut", "shortcut": {"key": {"char": "b", "hid": 5}}}},
    {"name": "Eraser", "action": {"type": "shortcut", "shortcut": {"key": {"char": "e", "hid": 8}}}, "color": "red"}]}]},
 {"appKey": "org.gimp.GIMP", "name": "GIMP", "aliases": ["gimp.exe", "gimp-2.10.exe"], "preset": "gimp",
  "fallbacks": {"zoomIn": {"key": {"char": "=", "hid": 46}}, "zoomOut": {"key": {"char": "-", "hid": 45}},
                "redo": {"key": {"char": "y", "hid": 28}, "modifiers": 8}},
  "defaults": {"delivery": "shortcuts"}},
 {"appKey": "org.inkscape.Inkscape", "name": "Inkscape", "aliases": ["inkscape.exe"], "preset": "inkscape",
  "fallbacks": {"zoomIn": {"key": {"char": "=", "hid": 46}}, "zoomOut": {"key": {"char": "-", "hid": 45}},
                "redo": {"key": {"char": "z", "hid": 29}, "modifiers": 9}},
  "defaults": {"delivery": "scroll", "pan": "middleDrag"}}
])";

static const Library& builtIn()
{
    static const Library lib = [] {
        Library l;
        for (auto& p : json::parse(kCatalogue))
        {
            json c = canonProfile(p, true);
            c["updatedAt"] = constText("presetUpdatedAt");
            l.presets.push_back(c);
        }
        return l;
    }();
    return lib;
}

static const json* presetFor(const Library& lib, const std::string& app)
{
    for (bool alias : {false, true})
        for (auto& p : lib.presets)
            if (alias ? byAlias(p, app) : ownKey(p, app)) return &p;
    return nullptr;
}

json redoFallback(const std::string& appKey, const json& profile, const std::string& platform)
{
    for (json p : {profile, presetFor(builtIn(), appKey) ? *presetFor(builtIn(), appKey) : json()})
    {
        json f = p.is_object() ? opt(p, "fallbacks") : json();
        if (f.is_object() && f.contains("redo")) return f["redo"];
    }
    // The platform's convention: Ctrl+Y on Windows, Command+Shift+Z on the Mac.
    return platform == "windows" ? json{{"key", {{"char", "y"}, {"hid", 0x1C}}}, {"modifiers", 8}}
                                 : json{{"key", {{"char", "z"}, {"hid", 0x1D}}}, {"modifiers", 9}};
}

// Parse JSON text, or take an already-structured value as it is.
static json parsed(const json& v, const char* what)
{
    if (!v.is_string()) return v;
    json j = json::parse(v.get<std::string>(), nullptr, false);
    if (j.is_discarded()) fail("invalidJson", std::string(what) + " is not JSON");
    return j;
}

// A versioned list file: a bare array, or {format, profiles}.
static json entries(const json& root, const char* what, json* revision = nullptr)
{
    if (root.is_array()) return root;
    if (!root.is_object() || !opt(root, "profiles").is_array())
        fail("invalidFile", std::string(what) + " holds no profiles list");
    json format = opt(root, "format");
    if (format.is_number_integer() && format.get<long long>() > 1)
        fail("unsupportedVersion", std::string(what) + " format " + format.dump() + " is newer than 1");
    if (revision) *revision = opt(root, "revision");
    return root["profiles"];
}

static std::string entryName(const json& e, size_t i)
{
    json k = e.is_object() ? opt(e, "appKey") : json();
    return "entry " + std::to_string(i) + (k.is_string() ? " (" + k.get<std::string>() + ")" : "");
}

// ---- the store ------------------------------------------------------------------------------

struct Store : CoreObj
{
    Library lib;
    std::vector<json> user;
    long long revision = 0;

    json* userFor(const std::string& app)
    {
        for (auto& p : user)
            if (ownKey(p, app)) return &p;
        return nullptr;
    }

    // The profiles in effect: the user's, then each preset no user profile overrides.
    std::vector<json> inEffect()
    {
        std::vector<json> all = user;
        for (auto& p : lib.presets)
            if (!userFor(p["appKey"])) all.push_back(p);
        return all;
    }

    json resolve(const std::string& app)
    {
        auto all = inEffect();
        for (auto& key : {app, constText("everyOtherAppKey")})
            for (bool alias : {false, true})
                for (auto& p : all)
                    if (alias ? byAlias(p, key) : ownKey(p, key)) return p;
        return nullptr;
    }

    json upsert(const json& profile)
    {
        json c;
        try { c = canonProfile(profile, false); }
        catch (const CoreError& e)
        {
            return {{"result", "invalid"}, {"changed", false}, {"revision", revision}, {"message", nullptr}, {"reason", e.what()}};
        }
        json* mine = userFor(c["appKey"]);
        const json* current = mine ? mine : presetFor(lib, c["appKey"]);
        if (current && !ownKey(*current, c["appKey"])) current = nullptr;  // a preset reached by alias is another app
        if (current && stampKey(c["updatedAt"]) < stampKey((*current)["updatedAt"]))
            return {{"result", "stale"}, {"changed", false}, {"revision", revision},
                    {"message", {{"revision", revision}, {"upsert", *current}}},
                    {"reason", "older than the stored profile (" + (*current)["updatedAt"].get<std::string>() + ")"}};
        json a = c, b = current ? *current : json();
        a.erase("updatedAt");
        if (current) b.erase("updatedAt");
        if (current && a == b)
            return {{"result", "accepted"}, {"changed", false}, {"revision", revision}, {"message", nullptr}};
        if (mine) *mine = c;
        else user.push_back(c);
        ++revision;
        return {{"result", "accepted"}, {"changed", true}, {"revision", revision}, {"message", {{"revision", revision}, {"upsert", c}}}};
    }

    json remove(const std::string& app)
    {
        for (size_t i = 0; i < user.size(); i++)
        {
            if (!ownKey(user[i], app)) continue;
            std::string key = user[i]["appKey"];
            user.erase(user.begin() + i);
            ++revision;
            json out = {{"removed", true}, {"revision", revision}, {"message", {{"revision", revision}, {"delete", key}}},
                        {"sendSnapshot", false}};
            const json* shown = presetFor(lib, key);
            if (shown && ownKey(*shown, key))
            {
                out["revealedPreset"] = (*shown)["preset"];
                out["sendSnapshot"] = true;
            }
            return out;
        }
        return {{"removed", false}, {"revision", revision}, {"message", nullptr}, {"sendSnapshot", false}};
    }

    json load(const std::string& text)
    {
        json root = json::parse(text, nullptr, false);
        if (root.is_discarded()) fail("invalidJson", "the settings file is not JSON");
        json fileRevision, list = entries(root, "the settings file", &fileRevision);
        user.clear();
        json skipped = json::array();
        for (size_t i = 0; i < list.size(); i++)
        {
            try
            {
                json c = canonProfile(list[i], false);
                if (userFor(c["appKey"])) skipped.push_back(entryName(list[i], i) + ": a second profile for the same app");
                else user.push_back(c);
            }
            catch (const CoreError& e) { skipped.push_back(entryName(list[i], i) + ": " + e.what()); }
        }
        revision = std::max(revision + 1, fileRevision.is_number_integer() ? fileRevision.get<long long>() : 0LL);
        return {{"loaded", user.size()}, {"revision", revision}, {"skipped", skipped}};
    }
};

json profilesCall(const std::string& method, const json& a, bool& handled)
{
    handled = true;
    if (method == "profile.decode") return canonProfile(parsed(need(a, "json"), "the profile"), false);
    if (method == "profile.validate")
    {
        try { canonProfile(need(a, "json"), opt(a, "strict") == true); }
        catch (const CoreError& e) { return {{"valid", false}, {"error", e.what()}}; }
        return {{"valid", true}};
    }
    if (method == "profile.appliesTo")
    {
        auto app = needStr(a, "appKey");
        return ownKey(need(a, "json"), app) || byAlias(need(a, "json"), app);
    }
    if (method == "profile.defaults") return profileDefaults(a.contains("json") ? need(a, "json") : need(a, "profile"));
    if (method == "actions.default") return actionDefault(needStr(a, "slot"));
    if (method == "presets.builtin") return builtIn().presets;
    if (method == "presets.lookup")
    {
        const json* p = presetFor(builtIn(), needStr(a, "app"));
        return p ? (*p)["preset"] : json();
    }
    if (method == "presets.parseFile")
    {
        auto id = needStr(a, "id");
        json list = entries(parsed(need(a, "json"), "the preset file"), "the preset file"), profiles = json::array(),
             skipped = json::array();
        for (size_t i = 0; i < list.size(); i++)
        {
            // Each profile is decoded on its own; a bad one is reported, not fatal.
            try
            {
                json c = canonProfile(list[i], false);
                if (!c.contains("preset")) c["preset"] = id;
                if (!list[i].contains("updatedAt")) c["updatedAt"] = constText("presetUpdatedAt");
                profiles.push_back(c);
            }
            catch (const CoreError& e) { skipped.push_back(id + " " + entryName(list[i], i) + ": " + e.what()); }
        }
        return {{"profiles", profiles}, {"skipped", skipped}};
    }
    if (method == "presets.new")
    {
        const json& list = need(a, "presets");
        if (!list.is_array()) fail("badArguments", "presets must be an array");
        auto lib = std::make_unique<Library>();
        for (size_t i = 0; i < list.size(); i++)
        {
            json c;
            try { c = canonProfile(list[i], false); }
            catch (const CoreError& e) { fail("badArguments", "presets[" + std::to_string(i) + "]: " + e.what()); }
            if (!c.contains("preset")) c["preset"] = c["appKey"];
            lib->presets.push_back(c);
        }
        return newHandle(std::move(lib));
    }
    if (method == "profileStore.new")
    {
        auto store = std::make_unique<Store>();
        store->lib = opt(a, "library").is_null() ? builtIn() : handleOf<Library>({{"handle", a["library"]}});
        return newHandle(std::move(store));
    }
    if (method.rfind("profileStore.", 0) != 0)
    {
        handled = false;
        return nullptr;
    }
    Store& s = handleOf<Store>(a);
    if (method == "profileStore.revision") return s.revision;
    if (method == "profileStore.loadJson") return s.load(needStr(a, "text"));
    if (method == "profileStore.saveJson")
        return json{{"format", 1}, {"revision", s.revision}, {"profiles", s.user}}.dump(2, ' ', false, json::error_handler_t::replace);
    if (method == "profileStore.userProfiles") return s.user;
    if (method == "profileStore.snapshot") return {{"revision", s.revision}, {"profiles", s.inEffect()}};
    if (method == "profileStore.resolve") return s.resolve(needStr(a, "app"));
    if (method == "profileStore.upsert") return s.upsert(need(a, "profile"));
    if (method == "profileStore.delete") return s.remove(needStr(a, "app"));
    fail("unknownMethod", "no method " + method);
}
