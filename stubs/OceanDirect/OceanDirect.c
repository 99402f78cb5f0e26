/*
 * Stand-in for the OceanDirect native driver, NOT the driver. It simulates the driver and a
 * bench of spectrometers (two USB models and one network device) for development and tests,
 * with the 30 odapi_* functions that src/OceanDirectNativeMethods.cs declares. Nothing is sent
 * to any device or network; every value is computed from the device's model and settings.
 */
#include <arpa/inet.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>

enum {
    ERROR_NO_SUCH_DEVICE = 1,
    ERROR_DEVICE_NOT_OPEN,
    ERROR_DEVICE_ALREADY_OPEN,
    ERROR_INVALID_NETWORK_ADDRESS,
    ERROR_UNKNOWN_DEVICE_TYPE,
    ERROR_VALUE_OUT_OF_RANGE,
    ERROR_UNSUPPORTED_TRIGGER_MODE,
    ERROR_ACQUISITION_ABORTED,
};

static const char *const error_messages[] = {
    [ERROR_NO_SUCH_DEVICE] = "No such device.",
    [ERROR_DEVICE_NOT_OPEN] = "The device is not open.",
    [ERROR_DEVICE_ALREADY_OPEN] = "The device is already open.",
    [ERROR_INVALID_NETWORK_ADDRESS] = "Invalid network address.",
    [ERROR_UNKNOWN_DEVICE_TYPE] = "Unknown device type.",
    [ERROR_VALUE_OUT_OF_RANGE] = "Value out of range.",
    [ERROR_UNSUPPORTED_TRIGGER_MODE] = "Unsupported trigger mode.",
    [ERROR_ACQUISITION_ABORTED] = "The acquisition was aborted.",
};

#define MAXIMUM_DEVICES 16
#define MAXIMUM_PIXELS 2048
#define SERIAL_NUMBER_MAXIMUM_LENGTH 16
/* 0 is normal (free running); 1 to 3 are external trigger modes. */
#define LAST_TRIGGER_MODE 3

struct model {
    const char *name;
    const char *serial_prefix;
    int pixels;
    double maximum_intensity;
    unsigned int minimum_integration, maximum_integration, default_integration;
    unsigned short maximum_boxcar_width;
    double sensitivity;
    /* Wavelength in nm of pixel i: calibration[0] + calibration[1] i + calibration[2] i^2. */
    double calibration[3];
};

static const struct model models[] = {
    {"SimSpec-2048", "SIMA", 2048, 65535.0, 1000, 10000000, 10000, 15, 1.0,
        {200.0, 0.45, -2.0e-6}},
    {"SimSpec-1024", "SIMB", 1024, 16383.0, 3000, 2000000, 20000, 10, 0.25,
        {340.0, 0.55, -1.0e-5}},
};

struct device {
    int id;
    const struct model *model;
    int network, found, open;
    char serial_number[SERIAL_NUMBER_MAXIMUM_LENGTH + 1];
    unsigned int integration_time, scans_to_average;
    unsigned short boxcar_width;
    int trigger_mode, acquiring, abort_requested;
};

static struct device devices[MAXIMUM_DEVICES];
static int device_count;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t abort_signal = PTHREAD_COND_INITIALIZER;

static int add_device(const struct model *model, int network, int found)
{
    struct device *device = &devices[device_count];
    memset(device, 0, sizeof *device);
    device->id = ++device_count;
    device->model = model;
    device->network = network;
    device->found = found;
    snprintf(device->serial_number, sizeof device->serial_number, "%s%06d",
        model->serial_prefix, 1000 + device->id);
    return device->id;
}

static struct device *find_device(int deviceId, int *errorCode)
{
    if (deviceId < 1 || deviceId > device_count) {
        *errorCode = ERROR_NO_SUCH_DEVICE;
        return NULL;
    }
    return &devices[deviceId - 1];
}

static struct device *find_open_device(int deviceId, int *errorCode)
{
    struct device *device = find_device(deviceId, errorCode);
    if (device != NULL && !device->open) {
        *errorCode = ERROR_DEVICE_NOT_OPEN;
        return NULL;
    }
    return device;
}

static int copy_text(const char *text, char *buffer, long length)
{
    long count = (long)strlen(text);
    if (count > length) {
        count = length;
    }
    memcpy(buffer, text, (size_t)count);
    if (count < length) {
        buffer[count] = '\0';
    }
    return (int)count;
}

/* Writes at most maximumIds ids of found devices (none when ids is NULL); returns the count. */
static int list_ids(int network, int *ids, unsigned int maximumIds)
{
    int written = 0;
    for (int i = 0; i < device_count && (unsigned int)written < maximumIds; i++) {
        if (devices[i].found && devices[i].network == network) {
            if (ids != NULL) {
                ids[written] = devices[i].id;
            }
            written++;
        }
    }
    return written;
}

static int find_devices(int network)
{
    int count = 0;
    for (int i = 0; i < device_count; i++) {
        if (devices[i].network == network) {
            devices[i].found = 1;
            count++;
        }
    }
    return count;
}

static double wavelength(const struct model *model, int pixel)
{
    const double *c = model->calibration;
    return c[0] + c[1] * pixel + c[2] * pixel * pixel;
}

/* The simulated light source in counts per microsecond: a smooth baseline and emission lines. */
static double light(double wavelength)
{
    static const double lines[][2] = {{435.8, 1.0}, {546.1, 0.7}, {763.5, 0.4}};
    double baseline = (wavelength - 650.0) / 300.0;
    double rate = 0.05 * exp(-baseline * baseline);
    for (size_t i = 0; i < sizeof lines / sizeof lines[0]; i++) {
        double offset = (wavelength - lines[i][0]) / 0.8;
        rate += lines[i][1] * exp(-offset * offset / 2.0);
    }
    return rate;
}

void odapi_initialize(void)
{
    device_count = 0;
    add_device(&models[0], 0, 0);
    add_device(&models[1], 0, 0);
    add_device(&models[0], 1, 0);
}

void odapi_shutdown(void)
{
    for (int i = 0; i < device_count; i++) {
        devices[i].open = 0;
    }
}

int odapi_probe_devices(void)
{
    return find_devices(0);
}

int odapi_get_number_of_device_ids(void)
{
    return list_ids(0, NULL, MAXIMUM_DEVICES);
}

int odapi_get_device_ids(int *ids, unsigned int maximumIds)
{
    return list_ids(0, ids, maximumIds);
}

int odapi_detect_network_devices(void)
{
    return find_devices(1);
}

int odapi_get_network_device_ids(int *ids, unsigned int maximumIds)
{
    return list_ids(1, ids, maximumIds);
}

int odapi_add_network_devices(const char *ipAddress, const char *deviceType, int *errorCode)
{
    struct in_addr address;
    if (inet_pton(AF_INET, ipAddress, &address) != 1) {
        *errorCode = ERROR_INVALID_NETWORK_ADDRESS;
        return -1;
    }
    for (size_t i = 0; i < sizeof models / sizeof models[0]; i++) {
        if (strcmp(models[i].name, deviceType) == 0) {
            if (device_count == MAXIMUM_DEVICES) {
                *errorCode = ERROR_VALUE_OUT_OF_RANGE;
                return -1;
            }
            return add_device(&models[i], 1, 1);
        }
    }
    *errorCode = ERROR_UNKNOWN_DEVICE_TYPE;
    return -1;
}

void odapi_open_device(int deviceId, int *errorCode)
{
    struct device *device = find_device(deviceId, errorCode);
    if (device == NULL) {
        return;
    }
    if (device->open) {
        *errorCode = ERROR_DEVICE_ALREADY_OPEN;
        return;
    }
    device->open = 1;
    device->integration_time = device->model->default_integration;
    device->scans_to_average = 1;
    device->boxcar_width = 0;
    device->trigger_mode = 0;
}

void odapi_close_device(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device != NULL) {
        device->open = 0;
    }
}

int odapi_get_error_string_length(int errorCode)
{
    if (errorCode < 1 || errorCode > ERROR_ACQUISITION_ABORTED) {
        return 0;
    }
    return (int)strlen(error_messages[errorCode]);
}

int odapi_get_error_string(int errorCode, char *errorString, int length)
{
    const char *text = odapi_get_error_string_length(errorCode) ? error_messages[errorCode] : "";
    return copy_text(text, errorString, length);
}

int odapi_get_device_name(int deviceId, int *errorCode, char *buffer, unsigned int length)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? copy_text(device->model->name, buffer, (long)length) : 0;
}

int odapi_get_serial_number_maximum_length(int deviceId, int *errorCode)
{
    return find_open_device(deviceId, errorCode) ? SERIAL_NUMBER_MAXIMUM_LENGTH : 0;
}

int odapi_get_serial_number(int deviceId, int *errorCode, char *buffer, int bufferLength)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? copy_text(device->serial_number, buffer, bufferLength) : 0;
}

void odapi_set_trigger_mode(int deviceId, int *errorCode, int mode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return;
    }
    if (mode < 0 || mode > LAST_TRIGGER_MODE) {
        *errorCode = ERROR_UNSUPPORTED_TRIGGER_MODE;
        return;
    }
    device->trigger_mode = mode;
}

int odapi_get_trigger_mode(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->trigger_mode : 0;
}

void odapi_set_integration_time_micros(int deviceId, int *errorCode,
    unsigned int integrationTimeMicroseconds)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return;
    }
    if (integrationTimeMicroseconds < device->model->minimum_integration
        || integrationTimeMicroseconds > device->model->maximum_integration) {
        *errorCode = ERROR_VALUE_OUT_OF_RANGE;
        return;
    }
    device->integration_time = integrationTimeMicroseconds;
}

unsigned int odapi_get_integration_time_micros(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->integration_time : 0;
}

unsigned int odapi_get_minimum_integration_time_micros(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->model->minimum_integration : 0;
}

unsigned int odapi_get_maximum_integration_time_micros(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->model->maximum_integration : 0;
}

int odapi_get_formatted_spectrum_length(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->model->pixels : 0;
}

int odapi_get_wavelengths(int deviceId, int *errorCode, double *wavelengths, int length)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return 0;
    }
    int count = length < device->model->pixels ? length : device->model->pixels;
    for (int i = 0; i < count; i++) {
        wavelengths[i] = wavelength(device->model, i);
    }
    return count;
}

double odapi_get_maximum_intensity(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->model->maximum_intensity : 0.0;
}

/* An external trigger never comes, so the acquisition waits until it is aborted. */
static void wait_for_abort(struct device *device)
{
    pthread_mutex_lock(&mutex);
    device->acquiring = 1;
    device->abort_requested = 0;
    while (!device->abort_requested) {
        pthread_cond_wait(&abort_signal, &mutex);
    }
    device->acquiring = 0;
    pthread_mutex_unlock(&mutex);
}

int odapi_get_formatted_spectrum(int deviceId, int *errorCode, double *buffer, int bufferLength)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return 0;
    }
    if (device->trigger_mode != 0) {
        wait_for_abort(device);
        *errorCode = ERROR_ACQUISITION_ABORTED;
        return 0;
    }
    const struct model *model = device->model;
    int count = bufferLength < model->pixels ? bufferLength : model->pixels;
    int width = device->boxcar_width;
    double scan[MAXIMUM_PIXELS];
    /* The simulated source has no noise, so every one of the scans to average is this same scan,
       and their average is the scan itself: it is computed once. */
    for (int i = 0; i < model->pixels; i++) {
        double rate = model->sensitivity * light(wavelength(model, i));
        scan[i] = fmin(rate * device->integration_time, model->maximum_intensity);
    }
    for (int i = 0; i < count; i++) {
        double sum = 0.0;
        int used = 0;
        for (int j = i - width; j <= i + width; j++) {
            if (j >= 0 && j < model->pixels) {
                sum += scan[j];
                used++;
            }
        }
        buffer[i] = sum / used;
    }
    return count;
}

unsigned int odapi_get_scans_to_average(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->scans_to_average : 0;
}

void odapi_set_scans_to_average(int deviceId, int *errorCode, unsigned int scansToAverage)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return;
    }
    if (scansToAverage == 0) {
        *errorCode = ERROR_VALUE_OUT_OF_RANGE;
        return;
    }
    device->scans_to_average = scansToAverage;
}

unsigned short odapi_get_boxcar_width(int deviceId, int *errorCode)
{
    struct device *device = find_open_device(deviceId, errorCode);
    return device ? device->boxcar_width : 0;
}

void odapi_set_boxcar_width(int deviceId, int *errorCode, unsigned short boxcarWidth)
{
    struct device *device = find_open_device(deviceId, errorCode);
    if (device == NULL) {
        return;
    }
    if (boxcarWidth > device->model->maximum_boxcar_width) {
        *errorCode = ERROR_VALUE_OUT_OF_RANGE;
        return;
    }
    device->boxcar_width = boxcarWidth;
}

void odapi_adv_abort_acquisition(int deviceId, int *errorCode)
{
    pthread_mutex_lock(&mutex);
    struct device *device = find_open_device(deviceId, errorCode);
    if (device != NULL && device->acquiring) {
        device->abort_requested = 1;
        pthread_cond_broadcast(&abort_signal);
    }
    pthread_mutex_unlock(&mutex);
}
