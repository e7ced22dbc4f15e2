/*
 * cmm_mm: packs and unpacks the CAN FD payloads of CMM-MM current-measurement modules.
 *
 * Byte layout of the payloads (multi-byte values big-endian, float as IEEE 754 single,
 * reserved bytes sent as 0 and ignored on reading):
 *
 *   measured values (12)     current f32 | voltage drop f32 | range u8 | on/off u8 | reserved 2
 *   min/average/max (24)     current min f32 | current average f32 | current max f32 |
 *                            voltage drop max f32 | number samples u32 | range min u8 |
 *                            range max u8 | reserved 2
 *   calibration (64)         year u16 | month u8 | day u8 | number ranges u8 |
 *                            gain0 f32 | offset0 f32 | ... | gain5 f32 | offset5 f32 | reserved 11
 *   version (12)             hardware type u8 | firmware revision u16 | compile timestamp u32 |
 *                            warning register u16 | reserved 3
 *   channel configuration (5)  on/off default u8 | measured values interval f32
 *   CAN configuration (3)    TX frame format u8 | nominal bit rate u8 | data bit rate u8
 *   legacy (ISO-TP) configuration (16)
 *                            local id u32 | local id extended u8 | remote id u32 |
 *                            remote id extended u8 | cyclic legacy id u32 |
 *                            cyclic legacy id extended u8 | cyclic legacy enabled u8
 *
 * Every function returns 0 on success and CMM_MM_ERROR_SIZE when size is below the payload size.
 * The structs below use natural alignment, as the .NET marshaller lays out the C# structs.
 */
#ifndef CMM_MM_H
#define CMM_MM_H

#include <stdint.h>

#ifdef _WIN32
#define CMM_MM_API __declspec(dllexport)
#else
#define CMM_MM_API __attribute__((visibility("default")))
#endif

#define CMM_MM_ERROR_SIZE (-1)

#define CMM_MM_MEASURED_VALUES_SIZE 12
#define CMM_MM_MIN_MAX_AVG_SIZE 24
#define CMM_MM_CALIBRATION_SIZE 64
#define CMM_MM_VERSION_SIZE 12
#define CMM_MM_CHANNEL_CONFIG_SIZE 5
#define CMM_MM_CAN_CONFIG_SIZE 3
#define CMM_MM_LEGACY_CONFIG_SIZE 16

struct cmm_mm_measured_values_t {
    float current;
    uint8_t range;
    float voltage_drop;
    uint8_t on_off;
};

struct cmm_mm_min_max_avg_t {
    float current_min;
    float current_average;
    float current_max;
    float voltage_drop_max;
    uint32_t number_samples;
    uint8_t range_min;
    uint8_t range_max;
};

struct cmm_mm_calibration_t {
    uint16_t year;
    uint8_t month;
    uint8_t day;
    uint8_t number_ranges;
    float gain_offset[12]; /* gain0, offset0, gain1, offset1, ... gain5, offset5 */
};

struct cmm_mm_version_t {
    uint8_t hardware_type;
    uint16_t firmware_revision;
    uint32_t compile_timestamp;
    uint16_t warning_register;
};

struct cmm_mm_channel_config_t {
    uint8_t on_off_default_value;
    float measured_values_interval;
};

struct cmm_mm_can_config_t {
    uint8_t tx_frame_format;
    uint8_t nominal_baudrate;
    uint8_t data_baudrate;
};

struct cmm_mm_legacy_config_t {
    uint32_t local_id;
    uint8_t local_id_is_extended;
    uint32_t remote_id;
    uint8_t remote_id_is_extended;
    uint32_t cyclic_legacy_id;
    uint8_t cyclic_legacy_id_is_extended;
    uint8_t cyclic_legacy_enabled;
};

CMM_MM_API int cmm_mm_measured_values_unpack(struct cmm_mm_measured_values_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_min_max_avg_response_unpack(struct cmm_mm_min_max_avg_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_get_version_response_unpack(struct cmm_mm_version_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_set_calibration_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_calibration_t *src, int size);
CMM_MM_API int cmm_mm_get_calibration_response_unpack(struct cmm_mm_calibration_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_set_channel_config_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_channel_config_t *src, int size);
CMM_MM_API int cmm_mm_get_channel_config_response_unpack(struct cmm_mm_channel_config_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_set_can_config_bd_all_ch_all_pack(uint8_t *dst, const struct cmm_mm_can_config_t *src, int size);
CMM_MM_API int cmm_mm_get_can_config_response_unpack(struct cmm_mm_can_config_t *dst, const uint8_t *src, int size);
CMM_MM_API int cmm_mm_set_legacy_config_bd0_ch0_pack(uint8_t *dst, const struct cmm_mm_legacy_config_t *src, int size);
CMM_MM_API int cmm_mm_get_legacy_config_response_unpack(struct cmm_mm_legacy_config_t *dst, const uint8_t *src, int size);

#endif
