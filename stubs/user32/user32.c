/* Stand-in for the Windows host's user32: the two entry points Typovelle calls, for Mono on Linux. */
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/object.h>

/* No key is ever reported held: the high bit stays clear. */
short GetAsyncKeyState(int key) { return 0; }

/* Delivers the message synchronously through Mono's own System.Windows.Forms.XplatUI.SendMessage. */
void *SendMessageW(void *handle, int message, void *wParam, void *lParam)
{
    static MonoMethod *send;
    if (!send) {
        MonoImage *forms = mono_image_loaded("System.Windows.Forms");
        MonoClass *xplat = forms ? mono_class_from_name(forms, "System.Windows.Forms", "XplatUI") : NULL;
        send = xplat ? mono_class_get_method_from_name(xplat, "SendMessage", 4) : NULL;
        if (!send) return NULL;
    }
    void *args[] = { &handle, &message, &wParam, &lParam };
    MonoObject *result = mono_runtime_invoke(send, NULL, args, NULL);
    return result ? *(void **)mono_object_unbox(result) : NULL;
}
