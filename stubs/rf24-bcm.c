/*
 * Stand-in for the nRF24L01+ radio library librf24-bcm (a device, not rebuilt here). It exports
 * the CSharp_* entry points that the MySensors driver calls. The air is loopback UDP: channel N
 * is the port RF24_UDP_BASE + N on 127.0.0.1. A datagram arriving there is a frame available on
 * pipe 1; each frame the gateway writes goes as one datagram back to where the last one came from.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define RF24_UDP_BASE 37700

typedef struct {
    int sock;
    struct sockaddr_in peer;
    int has_peer;
    uint8_t frame[32];
    int length;
    int pending;
    uint8_t channel, retry_delay, retry_count;
    int pa_level, data_rate, crc_length, auto_ack, dynamic_payloads, ack_payload;
    int64_t reading_pipes[6];
} rf24;

void *CSharp_new_RF24_2(uint8_t cepin, uint8_t cspin, uint32_t spispeed)
{
    rf24 *radio = calloc(1, sizeof(rf24));
    radio->sock = -1;
    return radio;
}

void CSharp_delete_RF24(rf24 *radio)
{
    if (radio->sock >= 0)
        close(radio->sock);
    free(radio);
}

void CSharp_RF24_begin(rf24 *radio)
{
    if (radio->sock >= 0)
        close(radio->sock);
    radio->sock = -1;
    radio->pending = 0;
    radio->has_peer = 0;
}

void CSharp_RF24_setChannel(rf24 *radio, uint8_t channel)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(RF24_UDP_BASE + channel) };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    radio->channel = channel;
    if (radio->sock >= 0)
        close(radio->sock);
    radio->sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (bind(radio->sock, (struct sockaddr *)&address, sizeof(address)) != 0)
        perror("rf24 stand-in: bind");
}

int CSharp_RF24_available_1(rf24 *radio, uint8_t *pipe)
{
    if (!radio->pending && radio->sock >= 0) {
        socklen_t size = sizeof(radio->peer);
        ssize_t n = recvfrom(radio->sock, radio->frame, sizeof(radio->frame), MSG_DONTWAIT,
                             (struct sockaddr *)&radio->peer, &size);
        if (n > 0) {
            radio->length = (int)n;
            radio->pending = 1;
            radio->has_peer = 1;
        }
    }
    if (radio->pending)
        *pipe = 1;
    return radio->pending;
}

uint8_t CSharp_RF24_getDynamicPayloadSize(rf24 *radio)
{
    return (uint8_t)radio->length;
}

void CSharp_RF24_read(rf24 *radio, uint8_t *buf, uint8_t len)
{
    memcpy(buf, radio->frame, len < radio->length ? len : radio->length);
    radio->pending = 0;
}

int CSharp_RF24_write_1(rf24 *radio, uint8_t *buf, uint8_t len, int multicast)
{
    if (!radio->has_peer || radio->sock < 0)
        return 0;
    return sendto(radio->sock, buf, len, 0, (struct sockaddr *)&radio->peer, sizeof(radio->peer)) == len;
}

void CSharp_RF24_startListening(rf24 *radio) {}
void CSharp_RF24_stopListening(rf24 *radio) {}
int CSharp_RF24_isPVariant(rf24 *radio) { return 1; }
void CSharp_RF24_openWritingPipe(rf24 *radio, int64_t address) {}
void CSharp_RF24_openReadingPipe(rf24 *radio, uint8_t number, int64_t address) { radio->reading_pipes[number] = address; }
void CSharp_RF24_setRetries(rf24 *radio, uint8_t delay, uint8_t count) { radio->retry_delay = delay; radio->retry_count = count; }
void CSharp_RF24_enableAckPayload(rf24 *radio) { radio->ack_payload = 1; }
void CSharp_RF24_enableDynamicPayloads(rf24 *radio) { radio->dynamic_payloads = 1; }
void CSharp_RF24_setAutoAck_0(rf24 *radio, int enable) { radio->auto_ack = enable ? 0x3F : 0; }
void CSharp_RF24_setAutoAck_1(rf24 *radio, uint8_t pipe, int enable)
{
    radio->auto_ack = enable ? radio->auto_ack | (1 << pipe) : radio->auto_ack & ~(1 << pipe);
}
void CSharp_RF24_setPALevel(rf24 *radio, int level) { radio->pa_level = level; }
int CSharp_RF24_setDataRate(rf24 *radio, int speed) { radio->data_rate = speed; return 1; }
void CSharp_RF24_setCRCLength(rf24 *radio, int length) { radio->crc_length = length; }

void CSharp_RF24_printDetails(rf24 *radio)
{
    printf("RF24 stand-in: channel %d (udp 127.0.0.1:%d), data rate %d, PA level %d, CRC length %d, "
           "retries %d/%d, auto-ack 0x%02X, dynamic payloads %d, ack payload %d, reading pipes",
           radio->channel, RF24_UDP_BASE + radio->channel, radio->data_rate, radio->pa_level,
           radio->crc_length, radio->retry_delay, radio->retry_count, radio->auto_ack,
           radio->dynamic_payloads, radio->ack_payload);
    for (int i = 0; i < 6; i++)
        printf(" 0x%010llX", (unsigned long long)radio->reading_pipes[i]);
    printf("\n");
    fflush(stdout);
}
