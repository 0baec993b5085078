/* Stand-in for DrivingInfo.dll, the DVR maker's drawing windows for driving data (wrappers: 005
 * MelbeFen GarvoZo/DvrGSensor.cs and DvrDashboard.cs, Cdecl). Nothing is drawn here: a G-sensor
 * chart keeps its mode, zoom and the samples it is given (X, Y, Z, time stamp) until cleared; a
 * GPS/speed dashboard keeps its units and the last reading (latitude, longitude, altitude, speed,
 * heading, fix). Paints and resizes are counted. Each call that carries data is printed (garvozo.h). */
#include "garvozo.h"

typedef struct {
	void *app;
	int mode, zoom, n, cap, paints, resizes;
	double (*v)[4];		/* X, Y, Z, time stamp */
} gsensor;

typedef struct {
	void *app;
	int metric, heading, fix, paints;
	double lat, lng, alt, speed;
} dashboard;

void *DI_CreateGSensorWindow(gsensor **handle, void *hAPP)
{
	*handle = calloc(1, sizeof(gsensor));
	(*handle)->app = hAPP;
	SAY("[DrivingInfo] G-sensor chart opened");
	return *handle;
}

int DI_SetGSensorMode(gsensor **handle, int imode)
{
	(*handle)->mode = imode;
	SAY("[DrivingInfo] G-sensor mode %d", imode);
	return 1;
}

int DI_GSensorResize(gsensor **handle)
{
	return ++(*handle)->resizes;
}

int DI_GSensorPaint(gsensor **handle)
{
	return ++(*handle)->paints;
}

int DI_DrawGSensorValue(gsensor **handle, double X, double Y, double Z, unsigned long long TimeStamp)
{
	gsensor *g = *handle;
	if (g->n == g->cap) {
		g->cap = g->cap ? g->cap * 2 : 64;
		g->v = realloc(g->v, g->cap * sizeof(*g->v));
	}
	g->v[g->n][0] = X;
	g->v[g->n][1] = Y;
	g->v[g->n][2] = Z;
	g->v[g->n][3] = TimeStamp;
	SAY("[DrivingInfo] G-sensor sample %d: X %.2f Y %.2f Z %.2f at %llu", g->n + 1, X, Y, Z, TimeStamp);
	return ++g->n;
}

int DI_SetGSensorRoomDegree(gsensor **handle, int iRoomDegree)
{
	(*handle)->zoom = iRoomDegree;
	SAY("[DrivingInfo] G-sensor zoom %d", iRoomDegree);
	return 1;
}

int DI_ClearAllGSensorValue(gsensor **handle)
{
	SAY("[DrivingInfo] G-sensor cleared (%d samples)", (*handle)->n);
	(*handle)->n = 0;
	return 1;
}

int DI_DeleteGSensorWindow(gsensor **handle)
{
	free((*handle)->v);
	free(*handle);
	*handle = NULL;
	SAY("[DrivingInfo] G-sensor chart closed");
	return 1;
}

void *DI_CreateGPSandSpeedWindow(dashboard **handle, void *hAPP)
{
	*handle = calloc(1, sizeof(dashboard));
	(*handle)->app = hAPP;
	SAY("[DrivingInfo] dashboard opened");
	return *handle;
}

int DI_SetGPSandSpeedValue(dashboard **handle, double Lat, double Lng, double Altitude, double Speed, int Heading, int Fix)
{
	dashboard *d = *handle;
	d->lat = Lat;
	d->lng = Lng;
	d->alt = Altitude;
	d->speed = Speed;
	d->heading = Heading;
	d->fix = Fix;
	SAY("[DrivingInfo] dashboard lat %.6f lng %.6f alt %.1f speed %.1f %s heading %d fix %d", Lat, Lng, Altitude, Speed,
			d->metric ? "km/h" : "mph", Heading, Fix);
	return 1;
}

int DI_SetIsMetric(dashboard **handle, int isMetric)
{
	(*handle)->metric = isMetric != 0;
	SAY("[DrivingInfo] dashboard metric %d", (*handle)->metric);
	return 1;
}

int DI_GPSandSpeedPaint(dashboard **handle)
{
	return ++(*handle)->paints;
}

int DI_DeleteGPSandSpeedWindow(dashboard **handle)
{
	free(*handle);
	*handle = NULL;
	SAY("[DrivingInfo] dashboard closed");
	return 1;
}
