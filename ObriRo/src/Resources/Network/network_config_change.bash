#!/bin/bash
# Uploaded to the appliance by ZenritoRemoteAccessor.UploadNetworkConfigScript and run with the
# interfaces file to apply: installs it as /etc/network/interfaces and restarts networking.
set -e
sudo cp "$1" /etc/network/interfaces
sudo systemctl restart networking
