/* A small control program for the tests and the example: it drives ahead while the front range
 * reading (sensor 0) is 30 or more and stops otherwise, signalling a find on LED1 whose tens digit
 * follows the colour slot (sensor 4). Build: gcc -shared -fPIC -o libcontrol.so control.c */
#include <stdio.h>

static int team_id, game_id, sensors[64], sensor_count, teleport;
static char debug_info[64];

void SetTeamID(int team) { team_id = team; }
void SetGameID(int id) { game_id = id; }
int GetGameID(void) { return game_id; }

void SetSensorData(const int *data, int count)
{
    sensor_count = count < 64 ? count : 64;
    for (int i = 0; i < sensor_count; i++) sensors[i] = data[i];
}

/* command: left wheel, right wheel, LED1, then the design's other actuators (left at 0). */
int GetActuatorCommand(int *command, int count)
{
    if (count < 3 || sensor_count < 5) return 0;
    for (int i = 0; i < count; i++) command[i] = 0;
    if (sensors[0] >= 30) {
        command[0] = 150;
        command[1] = -150;
    } else {
        command[2] = 1 + 10 * (sensors[4] / 100);
    }
    teleport = sensors[0] < 30;
    snprintf(debug_info, sizeof debug_info, "team %d game %d front %d", team_id, game_id, sensors[0]);
    return 1;
}

void SetSuperObj(int x, int y, int num) { (void)x; (void)y; (void)num; }
const char *GetDebugInfo(void) { return debug_info; }
int GetTeleport(void) { return teleport; }
const char *GetTeamName(void) { return "CTeam"; }

/* results[0]: the centre laser reading; results[1]: the centre pixel. */
void ImageProcess(int *image, int *laser, int *results)
{
    results[0] = laser[90];
    results[1] = image[120 * 320 + 160];
}
