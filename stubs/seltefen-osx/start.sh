#!/bin/sh
# Stand-in for the Seltefen release's start script: runs Seltefen.Web beside it.
exec ./Seltefen.Web
