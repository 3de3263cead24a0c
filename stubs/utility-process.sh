#!/bin/sh
# Stand-in for the utility program that the watchdog launches (targetProcessPath): it stays alive a short while and exits.
if [ -n "${UTILITY_PROCESS_LOG:-}" ]; then
    echo "$$" >> "$UTILITY_PROCESS_LOG"
fi
sleep 1
