/* Stand-in for CertWatch.Server.exe, the monitoring server (another program), so that the launcher
 * runs on Linux. It serves the dashboard on 127.0.0.1 at the port of "Urls" in appsettings.json
 * (else 5210), answering each GET with 200; creates data/certwatch.db when missing; opens its URL
 * with xdg-open unless CERTWATCH_NO_BROWSER is 1; ends on SIGINT with exit code 0. With
 * --reset-password --yes it records the reset in data/certwatch.db and exits. Each step goes to
 * standard output. */
#include <arpa/inet.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static void stop(int signal)
{
	static const char text[] = "SIGINT received, server stops\n";
	write(1, text, sizeof text - 1);
	_exit(0);
}

static int read_port(void)
{
	char text[4096] = "", *urls, *value, *end, *colon;
	FILE *file = fopen("appsettings.json", "r");
	if (file) { text[fread(text, 1, sizeof text - 1, file)] = 0; fclose(file); }
	if (!(urls = strstr(text, "\"Urls\"")) || !(value = strchr(urls + 6, '"')) || !(end = strchr(++value, '"')))
		return 5210;
	*end = 0;
	int port = (colon = strrchr(value, ':')) ? atoi(colon + 1) : 0;
	return port > 0 && port < 65536 ? port : 5210;
}

int main(int argc, char **argv)
{
	setvbuf(stdout, NULL, _IOLBF, 0);
	if (argc > 1 && !strcmp(argv[1], "--reset-password")) {
		int yes = 0;
		for (int i = 2; i < argc; i++) yes |= !strcmp(argv[i], "--yes");
		FILE *db = yes ? fopen("data/certwatch.db", "r+") : NULL;
		if (!yes) puts("--reset-password needs --yes to confirm");
		else if (!db) puts("no database: data/certwatch.db is missing");
		if (!db) return 1;
		fseek(db, 0, SEEK_END);
		fprintf(db, "password reset at %ld\n", (long)time(NULL));
		fclose(db);
		puts("password reset recorded in data/certwatch.db");
		return 0;
	}
	int port = read_port(), server = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(port) };
	address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	if (bind(server, (struct sockaddr *)&address, sizeof address) || listen(server, 16)) {
		printf("cannot listen on 127.0.0.1:%d\n", port);
		return 1;
	}
	signal(SIGINT, stop);
	printf("server started, dashboard at http://127.0.0.1:%d/\n", port);
	if (access("data/certwatch.db", F_OK)) {
		mkdir("data", 0755);
		FILE *db = fopen("data/certwatch.db", "w");
		if (db) { fprintf(db, "created at %ld\n", (long)time(NULL)); fclose(db); }
		puts("database data/certwatch.db created");
	}
	const char *noBrowser = getenv("CERTWATCH_NO_BROWSER");
	if (!noBrowser || strcmp(noBrowser, "1")) {
		char command[64];
		snprintf(command, sizeof command, "xdg-open http://127.0.0.1:%d/ &", port);
		puts("opening the dashboard in the browser");
		system(command);
	}
	static const char page[] = "<!doctype html><title>CertWatch</title><p>CertWatch dashboard (stand-in)</p>";
	char request[4096], answer[512];
	for (;;) {
		int client = accept(server, NULL, NULL);
		if (client < 0) continue;
		ssize_t n = read(client, request, sizeof request - 1);
		request[n > 0 ? n : 0] = 0;
		request[strcspn(request, "\r\n")] = 0;
		printf("request: %s\n", request);
		int length = snprintf(answer, sizeof answer, "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n"
			"Content-Length: %zu\r\nConnection: close\r\n\r\n%s", sizeof page - 1, page);
		write(client, answer, length);
		close(client);
	}
}
