#!/system/bin/sh
# TALLETOR PLACEHOLDER NTP SCRIPT: stands for the boot-time NTP sync script shipped with "time".
exit 0
