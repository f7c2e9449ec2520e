/*
 * Stand-in for dsd-neo, the digital voice decoder that SdrPlayDsdNeoDecoder starts. It decodes no
 * protocol: it reads the decoder's input, 16-bit 48 kHz mono PCM, from stdin and sends it back to
 * the "-o udp:HOST:PORT" address of its arguments as 16-bit 8 kHz PCM (each six samples
 * averaged), 160 samples a datagram, until stdin ends.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    struct sockaddr_in address = { .sin_family = AF_INET };
    for (int i = 1; i + 1 < argc; i++) {
        char host[64];
        int port;
        if (strcmp(argv[i], "-o") == 0 && sscanf(argv[i + 1], "udp:%63[^:]:%d", host, &port) == 2) {
            inet_pton(AF_INET, host, &address.sin_addr);
            address.sin_port = htons((uint16_t)port);
        }
    }
    if (!address.sin_port) {
        fprintf(stderr, "dsd-neo stand-in: no -o udp:HOST:PORT\n");
        return 2;
    }

    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    int16_t input[6 * 160], output[160];
    while (fread(input, sizeof input[0], 6 * 160, stdin) == 6 * 160) {
        for (int n = 0; n < 160; n++) {
            int sum = 0;
            for (int k = 0; k < 6; k++)
                sum += input[n * 6 + k];
            output[n] = (int16_t)(sum / 6);
        }
        sendto(sock, output, sizeof output, 0, (struct sockaddr *)&address, sizeof address);
    }
    close(sock);
    return 0;
}
