// Stands in for the maker's input core (obvinix_input_ffi), written from its callers in src/.
// Shared declarations of the stand-in's two parts: core.cpp (ABI, keys, shortcuts, wire, router)
// and profiles.cpp (profiles, presets, the profile store).
#pragma once
#include <nlohmann/json.hpp>
#include <map>
#include <memory>
#include <stdexcept>
#include <string>

using json = nlohmann::json;

// A call's failure, answered as {"error": {code, message}}.
struct CoreError : std::runtime_error
{
    std::string code;
    CoreError(std::string c, const std::string& m) : std::runtime_error(m), code(std::move(c)) {}
};
[[noreturn]] inline void fail(const std::string& code, const std::string& message) { throw CoreError(code, message); }

// Arguments: a missing or null member is a bad argument.
const json& need(const json& a, const char* name);
std::string needStr(const json& a, const char* name);
long long needInt(const json& a, const char* name);
// The member, or null when absent.
json opt(const json& a, const char* name);

// Vocabularies and constants (core.cpp).
const json& vocabularies();
bool inVocab(const char* vocabulary, const std::string& value);
const json& constants();
std::string constText(const char* name);

// Keys, modifiers and shortcuts (core.cpp). `where` names the field in error messages.
json canonKey(const json& key, const std::string& where);
json canonShortcut(const json& shortcut, const std::string& where);
json shortcutForHost(const json& shortcut, const std::string& host);
int resolveModifiers(long long stored, const std::string& platform);
json keyMessage(const json& shortcut, const std::string& host);

// Profiles (profiles.cpp).
json canonProfile(const json& p, bool strict);
json profileDefaults(const json& p);
json actionDefault(const std::string& slot);
json redoFallback(const std::string& appKey, const json& profile, const std::string& platform);
json profilesCall(const std::string& method, const json& a, bool& handled);

// Objects made by a "....new" method, answered as {"handle": n} (core.cpp).
struct CoreObj { virtual ~CoreObj() = default; };
std::map<long long, std::unique_ptr<CoreObj>>& handles();
json newHandle(std::unique_ptr<CoreObj> o);
template <class T> T& handleOf(const json& a)
{
    auto it = handles().find(needInt(a, "handle"));
    if (it == handles().end()) fail("unknownHandle", "no object has handle " + std::to_string(needInt(a, "handle")));
    if (auto* t = dynamic_cast<T*>(it->second.get())) return *t;
    fail("wrongHandle", "handle " + std::to_string(needInt(a, "handle")) + " is another kind of object");
}
