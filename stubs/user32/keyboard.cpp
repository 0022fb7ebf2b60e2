// Stands in for user32.dll's keyboard part on the Windows host: the loaded keyboard layouts (US
// 00000409, loaded at start, and French AZERTY 0000040C, loadable) with LoadKeyboardLayoutW,
// UnloadKeyboardLayout, GetKeyboardLayoutList and GetKeyboardLayout; scan code, virtual key and
// character mapping (MapVirtualKeyExW, VkKeyScanExW, ToUnicodeEx) from the tables below; key names
// (GetKeyNameTextW, the US names for every layout); and GetKeyState, read from the X server's
// keyboard when there is one (down state only; toggles are not tracked).
// Dead keys answer -1 with their character but are not carried over to the next key.
#include <cerrno>
#include <cstdint>
#include <cstdlib>
#include <dlfcn.h>
#include <vector>

namespace {

constexpr int ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_PARAMETER = 87;
constexpr uint32_t KLF_ACTIVATE = 1;
constexpr uint16_t E0 = 0xE000;
constexpr uint8_t VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14,
    VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;

// Columns of a character row: plain, Shift, Ctrl, AltGr (Ctrl+Alt), Shift+AltGr; the shift state
// VkKeyScan reports for each (1 Shift, 2 Ctrl, 4 Alt).
enum { Plain, Shifted, Ctrl, AltGr, ShiftAltGr, Columns };
constexpr short ColumnShiftState[Columns] = {0, 1, 2, 6, 7};

struct ScanVk { uint16_t scan; uint8_t vk; };
struct CharRow { uint8_t vk; bool capsLock; char16_t ch[Columns]; uint8_t dead; };  // dead: a bit per column

struct Layout {
    uint32_t klid;
    std::vector<ScanVk> scans;   // first match wins for VK to scan
    std::vector<CharRow> chars;  // in VkKeyScan's search order
    uintptr_t hkl() const { return (uintptr_t)(klid & 0xFFFF) << 16 | (klid & 0xFFFF); }
};

// A character key: its scan, its VK and what it types.
struct KeyDef { uint16_t scan; uint8_t vk; bool capsLock; char16_t ch[Columns]; uint8_t dead; };

// Keys every layout shares: scan codes of the non-character keys (extended forms first, so a VK
// maps back to its E0 scan), and the control and keypad characters.
void Common(Layout& l, const std::vector<KeyDef>& keys, const char* letters, const uint16_t* letterScans)
{
    const ScanVk fixed[] = {
        {0x01, 0x1B}, {0x0E, 0x08}, {0x0F, 0x09}, {0x1C, 0x0D}, {0x1D, VK_LCONTROL}, {0x2A, VK_LSHIFT},
        {0x36, VK_RSHIFT}, {0x37, 0x6A}, {0x38, VK_LMENU}, {0x39, 0x20}, {0x3A, VK_CAPITAL},
        {E0 | 0x1C, 0x0D}, {E0 | 0x1D, VK_RCONTROL}, {E0 | 0x35, 0x6F}, {E0 | 0x37, 0x2C}, {E0 | 0x38, VK_RMENU},
        {E0 | 0x45, 0x90}, {E0 | 0x47, 0x24}, {E0 | 0x48, 0x26}, {E0 | 0x49, 0x21}, {E0 | 0x4B, 0x25},
        {E0 | 0x4D, 0x27}, {E0 | 0x4F, 0x23}, {E0 | 0x50, 0x28}, {E0 | 0x51, 0x22}, {E0 | 0x52, 0x2D},
        {E0 | 0x53, 0x2E}, {E0 | 0x5B, 0x5B}, {E0 | 0x5C, 0x5C}, {E0 | 0x5D, 0x5D},
        {E0 | 0x20, 0xAD}, {E0 | 0x2E, 0xAE}, {E0 | 0x30, 0xAF},
        {0x45, 0x90}, {0x46, 0x91}, {0x47, 0x24}, {0x48, 0x26}, {0x49, 0x21}, {0x4A, 0x6D}, {0x4B, 0x25},
        {0x4C, 0x0C}, {0x4D, 0x27}, {0x4E, 0x6B}, {0x4F, 0x23}, {0x50, 0x28}, {0x51, 0x22}, {0x52, 0x2D},
        {0x53, 0x2E}, {0x54, 0x2C}, {0x57, 0x7A}, {0x58, 0x7B}, {0x79, 0x1C}, {0x7B, 0x1D}, {0x76, 0x87},
        // Keypad digits and decimal: with Num Lock the same scans as the navigation keys above.
        {0x47, 0x67}, {0x48, 0x68}, {0x49, 0x69}, {0x4B, 0x64}, {0x4C, 0x65}, {0x4D, 0x66},
        {0x4F, 0x61}, {0x50, 0x62}, {0x51, 0x63}, {0x52, 0x60}, {0x53, 0x6E},
    };
    l.scans.assign(std::begin(fixed), std::end(fixed));
    for (int i = 0; i < 10; i++) l.scans.push_back({(uint16_t)(0x3B + i), (uint8_t)(0x70 + i)});  // F1-F10
    for (int i = 0; i < 11; i++) l.scans.push_back({(uint16_t)(0x64 + i), (uint8_t)(0x7C + i)});  // F13-F23

    l.chars = {
        {0x08, false, {u'\b', u'\b', 0x7F}, 0}, {0x09, false, {u'\t', u'\t'}, 0},
        {0x0D, false, {u'\r', u'\r', u'\n'}, 0}, {0x1B, false, {0x1B, 0x1B, 0x1B}, 0},
        {0x20, false, {u' ', u' ', u' '}, 0}, {0x03, false, {0x03, 0x03, 0x03}, 0},
    };
    for (const auto& k : keys) {
        l.scans.push_back({k.scan, k.vk});
        l.chars.push_back({k.vk, k.capsLock, {k.ch[0], k.ch[1], k.ch[2], k.ch[3], k.ch[4]}, k.dead});
    }
    for (int i = 0; letters[i]; i++) {
        char16_t c = (char16_t)letters[i];
        uint8_t vk = (uint8_t)(c - u'a' + u'A');
        l.scans.push_back({letterScans[i], vk});
        l.chars.push_back({vk, true, {c, (char16_t)(c - 0x20), (char16_t)(c - u'a' + 1)}, 0});
    }
    for (int i = 0; i < 10; i++) l.chars.push_back({(uint8_t)(0x60 + i), false, {(char16_t)(u'0' + i), (char16_t)(u'0' + i)}, 0});
    const CharRow pad[] = {{0x6A, false, {u'*', u'*'}, 0}, {0x6B, false, {u'+', u'+'}, 0}, {0x6D, false, {u'-', u'-'}, 0},
                           {0x6E, false, {u'.', u'.'}, 0}, {0x6F, false, {u'/', u'/'}, 0}};
    l.chars.insert(l.chars.end(), std::begin(pad), std::end(pad));
}

// Letter rows in scan order: Q row 0x10-0x19, A row from 0x1E, Z row from 0x2C.
const uint16_t RowScans[] = {0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19,
                             0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27,
                             0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31, 0x32};
const uint16_t UsLetterScans[] = {0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19,
                                  0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26,
                                  0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31, 0x32};

Layout Us()
{
    Layout l{0x00000409, {}, {}};
    std::vector<KeyDef> keys;
    const char16_t digits[] = u"1234567890", shifted[] = u"!@#$%^&*()";
    for (int i = 0; i < 10; i++) keys.push_back({(uint16_t)(0x02 + i), (uint8_t)digits[i], false, {digits[i], shifted[i]}, 0});
    const KeyDef punct[] = {
        {0x0C, 0xBD, false, {u'-', u'_'}, 0}, {0x0D, 0xBB, false, {u'=', u'+'}, 0},
        {0x1A, 0xDB, false, {u'[', u'{', 0x1B}, 0}, {0x1B, 0xDD, false, {u']', u'}', 0x1D}, 0},
        {0x27, 0xBA, false, {u';', u':'}, 0}, {0x28, 0xDE, false, {u'\'', u'"'}, 0},
        {0x29, 0xC0, false, {u'`', u'~'}, 0}, {0x2B, 0xDC, false, {u'\\', u'|', 0x1C}, 0},
        {0x33, 0xBC, false, {u',', u'<'}, 0}, {0x34, 0xBE, false, {u'.', u'>'}, 0},
        {0x35, 0xBF, false, {u'/', u'?'}, 0}, {0x56, 0xE2, false, {u'\\', u'|', 0x1C}, 0},
    };
    keys.insert(keys.end(), std::begin(punct), std::end(punct));
    Common(l, keys, "qwertyuiopasdfghjklzxcvbnm", UsLetterScans);
    return l;
}

Layout French()
{
    Layout l{0x0000040C, {}, {}};
    std::vector<KeyDef> keys;
    // The digit row types symbols plain and digits shifted (Caps Lock gives the digits too).
    const char16_t plain[] = u"&\u00E9\"'(-\u00E8_\u00E7\u00E0", altGr[] = u"\0~#{[|`\\^@";
    for (int i = 0; i < 10; i++) {
        uint8_t vk = (uint8_t)(i == 9 ? '0' : '1' + i);
        keys.push_back({(uint16_t)(0x02 + i), vk, true, {plain[i], (char16_t)vk, 0, altGr[i]}, (uint8_t)(i == 1 || i == 6 ? 1 << AltGr : 0)});
    }
    const KeyDef punct[] = {
        {0x0C, 0xDB, false, {u')', u'\u00B0', 0, u']'}, 0}, {0x0D, 0xBB, false, {u'=', u'+', 0, u'}'}, 0},
        {0x1A, 0xDD, false, {u'^', u'\u00A8', 0x1B}, 1 << Plain | 1 << Shifted},
        {0x1B, 0xBA, false, {u'$', u'\u00A3', 0x1D, u'\u00A4'}, 0},
        {0x28, 0xC0, false, {u'\u00F9', u'%'}, 0}, {0x29, 0xDE, false, {u'\u00B2'}, 0},
        {0x2B, 0xDC, false, {u'*', u'\u00B5', 0x1C}, 0},
        {0x32, 0xBC, false, {u',', u'?'}, 0}, {0x33, 0xBE, false, {u';', u'.'}, 0},
        {0x34, 0xBF, false, {u':', u'/'}, 0}, {0x35, 0xDF, false, {u'!', u'\u00A7'}, 0},
        {0x56, 0xE2, false, {u'<', u'>', 0x1C}, 0},
    };
    keys.insert(keys.end(), std::begin(punct), std::end(punct));
    const char* letters = "azertyuiopqsdfghjklmwxcvbn";
    Common(l, keys, letters, RowScans);
    for (auto& r : l.chars)
        if (r.vk == 'E') r.ch[AltGr] = u'\u20AC';
    return l;
}

struct Host {
    std::vector<Layout> installed{Us(), French()};
    std::vector<const Layout*> loaded{&installed[0]};
    const Layout* active = &installed[0];
};
Host& host()
{
    static Host h;
    return h;
}

const Layout* Find(void* hkl)
{
    if (!hkl) return host().active;
    for (auto* l : host().loaded)
        if (l->hkl() == (uintptr_t)hkl) return l;
    return nullptr;
}

uint8_t LeftOf(uint8_t vk) { return vk == VK_SHIFT ? VK_LSHIFT : vk == VK_CONTROL ? VK_LCONTROL : vk == VK_MENU ? VK_LMENU : vk; }
uint8_t Generic(uint8_t vk)
{
    switch (vk) {
    case VK_LSHIFT: case VK_RSHIFT: return VK_SHIFT;
    case VK_LCONTROL: case VK_RCONTROL: return VK_CONTROL;
    case VK_LMENU: case VK_RMENU: return VK_MENU;
    default: return vk;
    }
}

uint16_t ScanOf(const Layout& l, uint8_t vk)
{
    vk = LeftOf(vk);
    for (const auto& s : l.scans)
        if (s.vk == vk) return s.scan;
    return 0;
}

uint8_t VkOf(const Layout& l, uint16_t scan)
{
    for (const auto& s : l.scans)
        if (s.scan == scan) return s.vk;
    return 0;
}

const CharRow* RowOf(const Layout& l, uint8_t vk)
{
    for (const auto& r : l.chars)
        if (r.vk == vk) return &r;
    return nullptr;
}

char16_t Upper(char16_t c)
{
    if ((c >= u'a' && c <= u'z') || (c >= 0xE0 && c <= 0xFE && c != 0xF7)) return (char16_t)(c - 0x20);
    return c;
}

// Key names of the US layout: [scan] for plain scans, [0x80 | scan] for E0 ones.
const char* KeyName(uint16_t scan, bool extended)
{
    static const char* names[256];
    static bool filled = false;
    if (!filled) {
        const struct { int at; const char* name; } list[] = {
            {0x01, "Esc"}, {0x0E, "Backspace"}, {0x0F, "Tab"}, {0x1C, "Enter"}, {0x1D, "Ctrl"}, {0x2A, "Shift"},
            {0x36, "Right Shift"}, {0x37, "Num *"}, {0x38, "Alt"}, {0x39, "Space"}, {0x3A, "Caps Lock"},
            {0x3B, "F1"}, {0x3C, "F2"}, {0x3D, "F3"}, {0x3E, "F4"}, {0x3F, "F5"}, {0x40, "F6"}, {0x41, "F7"},
            {0x42, "F8"}, {0x43, "F9"}, {0x44, "F10"}, {0x45, "Pause"}, {0x46, "Scroll Lock"}, {0x47, "Num 7"},
            {0x48, "Num 8"}, {0x49, "Num 9"}, {0x4A, "Num -"}, {0x4B, "Num 4"}, {0x4C, "Num 5"}, {0x4D, "Num 6"},
            {0x4E, "Num +"}, {0x4F, "Num 1"}, {0x50, "Num 2"}, {0x51, "Num 3"}, {0x52, "Num 0"}, {0x53, "Num Del"},
            {0x54, "Sys Req"}, {0x57, "F11"}, {0x58, "F12"}, {0x64, "F13"}, {0x65, "F14"}, {0x66, "F15"},
            {0x67, "F16"}, {0x68, "F17"}, {0x69, "F18"}, {0x6A, "F19"}, {0x6B, "F20"}, {0x6C, "F21"},
            {0x6D, "F22"}, {0x6E, "F23"}, {0x76, "F24"},
            {0x80 | 0x1C, "Num Enter"}, {0x80 | 0x1D, "Right Ctrl"}, {0x80 | 0x35, "Num /"}, {0x80 | 0x37, "Prnt Scrn"},
            {0x80 | 0x38, "Right Alt"}, {0x80 | 0x45, "Num Lock"}, {0x80 | 0x46, "Break"}, {0x80 | 0x47, "Home"},
            {0x80 | 0x48, "Up"}, {0x80 | 0x49, "Page Up"}, {0x80 | 0x4B, "Left"}, {0x80 | 0x4D, "Right"},
            {0x80 | 0x4F, "End"}, {0x80 | 0x50, "Down"}, {0x80 | 0x51, "Page Down"}, {0x80 | 0x52, "Insert"},
            {0x80 | 0x53, "Delete"}, {0x80 | 0x5B, "Left Windows"}, {0x80 | 0x5C, "Right Windows"},
            {0x80 | 0x5D, "Application"},
        };
        for (const auto& n : list) names[n.at] = n.name;
        filled = true;
    }
    return scan < 0x80 ? names[(extended ? 0x80 : 0) | scan] : nullptr;
}

// The X server's keycode (evdev) for a scan code: plain scans sit 8 above, E0 ones have their own.
int XKeycode(uint16_t scan)
{
    if (!(scan & E0)) return scan + 8;
    const struct { uint8_t scan; uint8_t code; } ext[] = {
        {0x1C, 104}, {0x1D, 105}, {0x35, 106}, {0x37, 107}, {0x38, 108}, {0x47, 110}, {0x48, 111}, {0x49, 112},
        {0x4B, 113}, {0x4D, 114}, {0x4F, 115}, {0x50, 116}, {0x51, 117}, {0x52, 118}, {0x53, 119},
        {0x5B, 133}, {0x5C, 134}, {0x5D, 135},
    };
    for (const auto& e : ext)
        if (e.scan == (scan & 0xFF)) return e.code;
    return 0;
}

// Which keys the X server holds down, or false when there is no display to ask.
bool XKeysDown(char keys[32])
{
    typedef void* (*OpenDisplay)(const char*);
    typedef int (*QueryKeymap)(void*, char*);
    static void* display = nullptr;
    static QueryKeymap query = nullptr;
    static bool tried = false;
    if (!tried) {
        tried = true;
        void* x11 = getenv("DISPLAY") ? dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL) : nullptr;
        auto open = x11 ? (OpenDisplay)dlsym(x11, "XOpenDisplay") : nullptr;
        query = x11 ? (QueryKeymap)dlsym(x11, "XQueryKeymap") : nullptr;
        display = open && query ? open(nullptr) : nullptr;
    }
    return display && query(display, keys);
}

}  // namespace

extern "C" {

void* LoadKeyboardLayoutW(const char16_t* klid, uint32_t flags)
{
    uint32_t id = 0;
    int digits = 0;
    for (; klid && klid[digits]; digits++) {
        char16_t c = klid[digits];
        int v = c >= u'0' && c <= u'9' ? c - u'0' : c >= u'a' && c <= u'f' ? c - u'a' + 10 : c >= u'A' && c <= u'F' ? c - u'A' + 10 : -1;
        if (v < 0 || digits == 8) { errno = ERROR_INVALID_PARAMETER; return nullptr; }
        id = id << 4 | (uint32_t)v;
    }
    if (digits != 8) { errno = ERROR_INVALID_PARAMETER; return nullptr; }
    auto& h = host();
    for (auto& l : h.installed) {
        if (l.klid != id) continue;
        bool isLoaded = false;
        for (auto* p : h.loaded) isLoaded |= p == &l;
        if (!isLoaded) h.loaded.push_back(&l);
        if (flags & KLF_ACTIVATE) h.active = &l;
        return (void*)l.hkl();
    }
    errno = ERROR_FILE_NOT_FOUND;
    return nullptr;
}

int UnloadKeyboardLayout(void* hkl)
{
    auto& h = host();
    for (size_t i = 0; i < h.loaded.size(); i++) {
        if (h.loaded[i]->hkl() != (uintptr_t)hkl) continue;
        if (h.loaded.size() == 1) { errno = ERROR_ACCESS_DENIED; return 0; }
        h.loaded.erase(h.loaded.begin() + (long)i);
        if (h.active->hkl() == (uintptr_t)hkl) h.active = h.loaded[0];
        return 1;
    }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

int GetKeyboardLayoutList(int n, void** list)
{
    auto& h = host();
    if (n == 0) return (int)h.loaded.size();
    int copied = 0;
    for (; list && copied < n && copied < (int)h.loaded.size(); copied++) list[copied] = (void*)h.loaded[copied]->hkl();
    return copied;
}

void* GetKeyboardLayout(uint32_t thread) { (void)thread; return (void*)host().active->hkl(); }

uint32_t MapVirtualKeyExW(uint32_t code, uint32_t type, void* hkl)
{
    const Layout* l = Find(hkl);
    if (!l) return 0;
    switch (type) {
    case 0: return ScanOf(*l, (uint8_t)code) & 0xFF;                   // MAPVK_VK_TO_VSC
    case 1: return Generic(VkOf(*l, (uint16_t)(code & 0xFF)));          // MAPVK_VSC_TO_VK
    case 2: {                                                            // MAPVK_VK_TO_CHAR
        const CharRow* r = RowOf(*l, (uint8_t)code);
        if (!r || !r->ch[Plain]) return 0;
        if (code >= 'A' && code <= 'Z') return code;
        return r->ch[Plain] | (r->dead & 1 << Plain ? 0x80000000u : 0);
    }
    case 3:                                                              // MAPVK_VSC_TO_VK_EX
        return VkOf(*l, (uint16_t)((code & 0xFF00) == E0 ? code & 0xFFFF : code & 0xFF));
    case 4: return ScanOf(*l, (uint8_t)code);                           // MAPVK_VK_TO_VSC_EX
    default: return 0;
    }
}

short VkKeyScanExW(char16_t ch, void* hkl)
{
    const Layout* l = Find(hkl);
    if (!l) return -1;
    for (const auto& r : l->chars)
        for (int c = 0; c < Columns; c++)
            if (r.ch[c] == ch) return (short)(ColumnShiftState[c] << 8 | r.vk);
    return -1;
}

int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t* state, char16_t* buf, int size, uint32_t flags, void* hkl)
{
    (void)flags;
    const Layout* l = Find(hkl);
    if (!l || (scan & 0x8000) || size <= 0 || !state) return 0;  // bit 15: a key going up types nothing
    const CharRow* r = RowOf(*l, (uint8_t)vk);
    if (!r) return 0;
    auto down = [&](uint8_t a, uint8_t b, uint8_t c) { return ((state[a] | state[b] | state[c]) & 0x80) != 0; };
    bool shift = down(VK_SHIFT, VK_LSHIFT, VK_RSHIFT), ctrl = down(VK_CONTROL, VK_LCONTROL, VK_RCONTROL),
         alt = down(VK_MENU, VK_LMENU, VK_RMENU), caps = (state[VK_CAPITAL] & 1) != 0;
    int column;
    if (ctrl && alt) column = shift ? ShiftAltGr : AltGr;
    else if (ctrl) { if (shift) return 0; column = Ctrl; }
    else column = shift != (caps && r->capsLock) ? Shifted : Plain;
    char16_t c = r->ch[column];
    if (!c) return 0;
    buf[0] = c;
    if (size > 1) buf[1] = 0;
    return r->dead & 1 << column ? -1 : 1;
}

int GetKeyNameTextW(int32_t lParam, char16_t* buf, int size)
{
    if (!buf || size <= 0) return 0;
    uint16_t scan = (uint16_t)(lParam >> 16 & 0xFF);
    bool extended = lParam >> 24 & 1;
    if (lParam >> 25 & 1) {  // "don't care": no left/right distinction
        if (scan == 0x36) scan = 0x2A;
        if (scan == 0x1D || scan == 0x38) extended = false;
    }
    char16_t text[32] = {};
    if (const char* name = KeyName(scan, extended)) {
        for (int i = 0; name[i] && i < 31; i++) text[i] = (char16_t)name[i];
    } else {
        const Layout* l = host().active;
        uint8_t vk = VkOf(*l, (uint16_t)(extended ? E0 | scan : scan));
        const CharRow* r = vk ? RowOf(*l, vk) : nullptr;
        if (!r || !r->ch[Plain] || r->ch[Plain] < 0x20) return 0;
        text[0] = Upper(r->ch[Plain]);
    }
    int n = 0;
    for (; text[n] && n < size - 1; n++) buf[n] = text[n];
    buf[n] = 0;
    return n;
}

short GetKeyState(int vk)
{
    char keys[32];
    if (vk <= 0 || vk > 0xFF || !XKeysDown(keys)) return 0;
    const Layout& l = *host().active;
    // The generic Shift, Ctrl and Alt are down when either side is.
    uint8_t sides[2] = {(uint8_t)vk, (uint8_t)vk};
    if (vk == VK_SHIFT) sides[0] = VK_LSHIFT, sides[1] = VK_RSHIFT;
    if (vk == VK_CONTROL) sides[0] = VK_LCONTROL, sides[1] = VK_RCONTROL;
    if (vk == VK_MENU) sides[0] = VK_LMENU, sides[1] = VK_RMENU;
    for (uint8_t side : sides) {
        uint16_t scan = ScanOf(l, side);
        int code = scan ? XKeycode(scan) : 0;
        if (code && (keys[code / 8] >> (code % 8) & 1)) return (short)0xFF80;
    }
    return 0;
}

}  // extern "C"
