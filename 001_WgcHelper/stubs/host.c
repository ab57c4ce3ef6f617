/* Stand-in for the Windows host's user32.dll and d3d11.dll, for the net10.0 build on Linux.
   A window handle is an X11 window id, and the Direct3D 11 device is a small in-memory one whose
   COM objects have the vtable slots that Vortice calls on the helper's EncodePng path.
   Built into the output as user32.dll.so and d3d11.dll.so; the X11* functions serve the managed
   stand-ins in Windows.cs. Pixels are read as a 24-bit TrueColor visual, Xvfb's depth 24. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef int HRESULT;
typedef void *Fn;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define DXGI_FORMAT_B8G8R8A8_UNORM 87

/* A COM object: the vtable, then a reference count kept by its owner (itself, or the device for
   the immediate context); the owner's last Release destroys it. */
typedef struct Com { Fn *vtbl; long refs; struct Com *owner; void (*destroy)(struct Com *); } Com;

typedef struct {
    unsigned Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality;
    unsigned Usage, BindFlags, CPUAccessFlags, MiscFlags;
} TextureDesc;
typedef struct { void *pData; unsigned RowPitch, DepthPitch; } MappedSubresource;

typedef struct { Com com; Com context; } Device;
typedef struct { Com com; Device *device; TextureDesc desc; unsigned char *pixels; } Texture;
typedef struct { Com com; Window window; } Item;

static long add_ref(Com *self) { return __atomic_add_fetch(&self->owner->refs, 1, __ATOMIC_SEQ_CST); }

static long release(Com *self)
{
    Com *owner = self->owner;
    long refs = __atomic_sub_fetch(&owner->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) owner->destroy(owner);
    return refs;
}

/* Each object has one interface chain, so any interface asked for is the object itself. */
static HRESULT query_interface(Com *self, const void *iid, Com **result)
{
    add_ref(self);
    *result = self;
    return S_OK;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static void destroy_free(Com *self) { free(self); }

static void destroy_texture(Com *self)
{
    Texture *texture = (Texture *)self;
    release(&texture->device->com);
    free(texture->pixels);
    free(texture);
}

/* Textures live in CPU memory, 4 bytes a pixel (B8G8R8A8), rows without padding. */
static Texture *new_texture(Device *device, const TextureDesc *desc);

static HRESULT device_create_texture2d(Device *device, const TextureDesc *desc, const void *initial, Texture **result)
{
    return (*result = new_texture(device, desc)) ? S_OK : E_OUTOFMEMORY;
}

static void device_get_immediate_context(Device *device, Com **result)
{
    add_ref(&device->com);
    *result = &device->context;
}

static HRESULT context_map(Com *context, Texture *texture, unsigned subresource, int type, unsigned flags, MappedSubresource *result)
{
    result->pData = texture->pixels;
    result->RowPitch = texture->desc.Width * 4;
    result->DepthPitch = result->RowPitch * texture->desc.Height;
    return S_OK;
}

static void context_unmap(Com *context, Texture *texture, unsigned subresource) { }

static void context_copy_resource(Com *context, Texture *destination, Texture *source)
{
    unsigned width = destination->desc.Width < source->desc.Width ? destination->desc.Width : source->desc.Width;
    for (unsigned y = 0; y < destination->desc.Height && y < source->desc.Height; y++)
        memcpy(destination->pixels + (size_t)y * destination->desc.Width * 4, source->pixels + (size_t)y * source->desc.Width * 4, (size_t)width * 4);
}

static void texture_get_device(Texture *texture, Device **result)
{
    add_ref(&texture->device->com);
    *result = texture->device;
}

static void texture_get_desc(Texture *texture, TextureDesc *result) { *result = texture->desc; }

#define UNKNOWN [0] = (Fn)query_interface, [1] = (Fn)add_ref, [2] = (Fn)release
static Fn device_vtbl[41] = { [0 ... 40] = (Fn)not_implemented, UNKNOWN,
    [5] = (Fn)device_create_texture2d, [40] = (Fn)device_get_immediate_context };
static Fn context_vtbl[48] = { [0 ... 47] = (Fn)not_implemented, UNKNOWN,
    [14] = (Fn)context_map, [15] = (Fn)context_unmap, [47] = (Fn)context_copy_resource };
static Fn texture_vtbl[11] = { [0 ... 10] = (Fn)not_implemented, UNKNOWN,
    [3] = (Fn)texture_get_device, [10] = (Fn)texture_get_desc };
static Fn item_vtbl[3] = { UNKNOWN };

static Texture *new_texture(Device *device, const TextureDesc *desc)
{
    Texture *texture = calloc(1, sizeof *texture);
    if (!texture) return NULL;
    if (!(texture->pixels = calloc((size_t)desc->Width * desc->Height, 4)))
    {
        free(texture);
        return NULL;
    }
    texture->com = (Com){ texture_vtbl, 1, &texture->com, destroy_texture };
    texture->device = device;
    texture->desc = *desc;
    add_ref(&device->com);
    return texture;
}

HRESULT D3D11CreateDevice(void *adapter, unsigned driverType, void *software, unsigned flags, const int *featureLevels,
                          unsigned featureLevelCount, unsigned sdkVersion, Device **result, int *featureLevel, Com **context)
{
    Device *device = calloc(1, sizeof *device);
    if (!device) return E_OUTOFMEMORY;
    device->com = (Com){ device_vtbl, 1, &device->com, destroy_free };
    device->context = (Com){ context_vtbl, 0, &device->com, NULL };
    if (featureLevel) *featureLevel = 0xb000; /* D3D_FEATURE_LEVEL_11_0 */
    if (context) device_get_immediate_context(device, context);
    if (result) *result = device;
    else release(&device->com);
    return S_OK;
}

/* The device is its own WinRT wrapper: the caller gets a new reference to it. */
HRESULT CreateDirect3D11DeviceFromDXGIDevice(Com *dxgiDevice, Com **result)
{
    return query_interface(dxgiDevice, NULL, result);
}

int SetProcessDpiAwarenessContext(void *value) { return 1; }

static Display *display;
static pthread_once_t display_once = PTHREAD_ONCE_INIT;

/* A request on a window that is gone fails with BadWindow: the call returns 0 instead of the
   default handler ending the process. */
static int ignore_error(Display *failed, XErrorEvent *error) { return 0; }

static void open_display(void)
{
    XInitThreads();
    XSetErrorHandler(ignore_error);
    display = XOpenDisplay(NULL);
}

static int get_attributes(Window window, XWindowAttributes *attributes)
{
    pthread_once(&display_once, open_display);
    return display && XGetWindowAttributes(display, window, attributes);
}

int X11DisplayOpens(void)
{
    pthread_once(&display_once, open_display);
    return display != NULL;
}

/* The outer rectangle, border included, in root coordinates. */
int GetWindowRect(Window window, int *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!get_attributes(window, &a) || !XTranslateCoordinates(display, window, a.root, 0, 0, &x, &y, &child)) return 0;
    rect[0] = x - a.border_width;
    rect[1] = y - a.border_width;
    rect[2] = x + a.width + a.border_width;
    rect[3] = y + a.height + a.border_width;
    return 1;
}

int GetClientRect(Window window, int *rect)
{
    XWindowAttributes a;
    if (!get_attributes(window, &a)) return 0;
    rect[0] = rect[1] = 0;
    rect[2] = a.width;
    rect[3] = a.height;
    return 1;
}

/* A capture item: a COM object that holds the window, or NULL for a window that doesn't exist. */
Com *X11CreateCaptureItem(Window window)
{
    XWindowAttributes a;
    Item *item;
    if (!get_attributes(window, &a) || !(item = malloc(sizeof *item))) return NULL;
    item->com = (Com){ item_vtbl, 1, &item->com, destroy_free };
    item->window = window;
    return &item->com;
}

Window X11CaptureItemWindow(Item *item) { return item->window; }

/* The window's current pixels in a new width x height texture of the device, alpha 255; what lies
   outside the window stays zero. NULL when the window can't be read. */
Texture *X11CaptureWindow(Device *device, Window window, unsigned width, unsigned height)
{
    XWindowAttributes a;
    XImage *image;
    Texture *texture;
    TextureDesc desc = { width, height, 1, 1, DXGI_FORMAT_B8G8R8A8_UNORM, 1 };
    if (!get_attributes(window, &a)) return NULL;
    unsigned w = (unsigned)a.width < width ? (unsigned)a.width : width;
    unsigned h = (unsigned)a.height < height ? (unsigned)a.height : height;
    if (!(image = XGetImage(display, window, 0, 0, w, h, AllPlanes, ZPixmap))) return NULL;
    if ((texture = new_texture(device, &desc)))
        for (unsigned y = 0; y < h; y++)
            for (unsigned x = 0; x < w; x++)
            {
                unsigned long pixel = XGetPixel(image, x, y);
                unsigned char *out = texture->pixels + ((size_t)y * width + x) * 4;
                out[0] = pixel & 0xff;
                out[1] = (pixel >> 8) & 0xff;
                out[2] = (pixel >> 16) & 0xff;
                out[3] = 255;
            }
    XDestroyImage(image);
    return texture;
}
