/* Pack and unpack functions of the CMM-MM payloads; the byte layout is described in cmm_mm.h. */
#include <string.h>
#include "cmm_mm.h"

static void put_u16(uint8_t *dst, uint16_t value)
{
    dst[0] = (uint8_t)(value >> 8);
    dst[1] = (uint8_t)value;
}

static void put_u32(uint8_t *dst, uint32_t value)
{
    put_u16(dst, (uint16_t)(value >> 16));
    put_u16(dst + 2, (uint16_t)value);
}

static void put_f32(uint8_t *dst, float value)
{
    uint32_t bits;
    memcpy(&bits, &value, sizeof bits);
    put_u32(dst, bits);
}

static uint16_t get_u16(const uint8_t *src)
{
    return (uint16_t)((src[0] << 8) | src[1]);
}

static uint32_t get_u32(const uint8_t *src)
{
    return ((uint32_t)get_u16(src) << 16) | get_u16(src + 2);
}

static float get_f32(const uint8_t *src)
{
    uint32_t bits = get_u32(src);
    float value;
    memcpy(&value, &bits, sizeof value);
    return value;
}

int cmm_mm_measured_values_unpack(struct cmm_mm_measured_values_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_MEASURED_VALUES_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->current = get_f32(src);
    dst->voltage_drop = get_f32(src + 4);
    dst->range = src[8];
    dst->on_off = src[9];
    return 0;
}

int cmm_mm_min_max_avg_response_unpack(struct cmm_mm_min_max_avg_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_MIN_MAX_AVG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->current_min = get_f32(src);
    dst->current_average = get_f32(src + 4);
    dst->current_max = get_f32(src + 8);
    dst->voltage_drop_max = get_f32(src + 12);
    dst->number_samples = get_u32(src + 16);
    dst->range_min = src[20];
    dst->range_max = src[21];
    return 0;
}

int cmm_mm_get_version_response_unpack(struct cmm_mm_version_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_VERSION_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->hardware_type = src[0];
    dst->firmware_revision = get_u16(src + 1);
    dst->compile_timestamp = get_u32(src + 3);
    dst->warning_register = get_u16(src + 7);
    return 0;
}

int cmm_mm_set_calibration_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_calibration_t *src, int size)
{
    int i;
    if (size < CMM_MM_CALIBRATION_SIZE)
        return CMM_MM_ERROR_SIZE;
    memset(dst, 0, CMM_MM_CALIBRATION_SIZE);
    put_u16(dst, src->year);
    dst[2] = src->month;
    dst[3] = src->day;
    dst[4] = src->number_ranges;
    for (i = 0; i < 12; i++)
        put_f32(dst + 5 + 4 * i, src->gain_offset[i]);
    return 0;
}

int cmm_mm_get_calibration_response_unpack(struct cmm_mm_calibration_t *dst, const uint8_t *src, int size)
{
    int i;
    if (size < CMM_MM_CALIBRATION_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->year = get_u16(src);
    dst->month = src[2];
    dst->day = src[3];
    dst->number_ranges = src[4];
    for (i = 0; i < 12; i++)
        dst->gain_offset[i] = get_f32(src + 5 + 4 * i);
    return 0;
}

int cmm_mm_set_channel_config_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_channel_config_t *src, int size)
{
    if (size < CMM_MM_CHANNEL_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst[0] = src->on_off_default_value;
    put_f32(dst + 1, src->measured_values_interval);
    return 0;
}

int cmm_mm_get_channel_config_response_unpack(struct cmm_mm_channel_config_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_CHANNEL_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->on_off_default_value = src[0];
    dst->measured_values_interval = get_f32(src + 1);
    return 0;
}

int cmm_mm_set_can_config_bd_all_ch_all_pack(uint8_t *dst, const struct cmm_mm_can_config_t *src, int size)
{
    if (size < CMM_MM_CAN_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst[0] = src->tx_frame_format;
    dst[1] = src->nominal_baudrate;
    dst[2] = src->data_baudrate;
    return 0;
}

int cmm_mm_get_can_config_response_unpack(struct cmm_mm_can_config_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_CAN_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->tx_frame_format = src[0];
    dst->nominal_baudrate = src[1];
    dst->data_baudrate = src[2];
    return 0;
}

int cmm_mm_set_legacy_config_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_legacy_config_t *src, int size)
{
    if (size < CMM_MM_LEGACY_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    put_u32(dst, src->local_id);
    dst[4] = src->local_id_is_extended;
    put_u32(dst + 5, src->remote_id);
    dst[9] = src->remote_id_is_extended;
    put_u32(dst + 10, src->cyclic_legacy_id);
    dst[14] = src->cyclic_legacy_id_is_extended;
    dst[15] = src->cyclic_legacy_enabled;
    return 0;
}

int cmm_mm_get_legacy_config_response_unpack(struct cmm_mm_legacy_config_t *dst, const uint8_t *src, int size)
{
    if (size < CMM_MM_LEGACY_CONFIG_SIZE)
        return CMM_MM_ERROR_SIZE;
    dst->local_id = get_u32(src);
    dst->local_id_is_extended = src[4];
    dst->remote_id = get_u32(src + 5);
    dst->remote_id_is_extended = src[9];
    dst->cyclic_legacy_id = get_u32(src + 10);
    dst->cyclic_legacy_id_is_extended = src[14];
    dst->cyclic_legacy_enabled = src[15];
    return 0;
}
