// Stands in for user32.dll's synthetic pointer devices on the Windows host
// (CreateSyntheticPointerDevice, DestroySyntheticPointerDevice): the devices this process holds,
// under the documented limits (touch: 1 to 256 contacts; pen: exactly one; feedback mode 1 to 3).
#include <cerrno>
#include <cstdint>
#include <set>

namespace {
constexpr int ERROR_INVALID_PARAMETER = 87;
constexpr int PT_TOUCH = 2, PT_PEN = 3, MAX_TOUCH_COUNT = 256;
constexpr int POINTER_FEEDBACK_DEFAULT = 1, POINTER_FEEDBACK_NONE = 3;

struct Device { int type; uint32_t maxCount; int mode; };
std::set<Device*>& devices()
{
    static std::set<Device*> d;
    return d;
}
}  // namespace

extern "C" {

void* CreateSyntheticPointerDevice(int type, uint32_t maxCount, int mode)
{
    bool ok = (type == PT_TOUCH && maxCount >= 1 && maxCount <= MAX_TOUCH_COUNT) || (type == PT_PEN && maxCount == 1);
    if (!ok || mode < POINTER_FEEDBACK_DEFAULT || mode > POINTER_FEEDBACK_NONE) {
        errno = ERROR_INVALID_PARAMETER;
        return nullptr;
    }
    auto* d = new Device{type, maxCount, mode};
    devices().insert(d);
    return d;
}

void DestroySyntheticPointerDevice(void* device)
{
    if (devices().erase((Device*)device)) delete (Device*)device;
}

}  // extern "C"
