// The include folder of Aurora OS applications built with CONFIG += ralnomex-aurora: its headers
// are on the application's include path (application.pri).
#pragma once

#define RALNOMEX_AURORA_APPLICATION 1
