#!/bin/sh
# Stands in for the game's console start: a sample build that the store stand-in serves.
echo "The game started with a console (sample build 1)."
