#!/bin/bash
# Uploaded to the appliance by ZenritoRemoteAccessor.ExecuteUninstallInstallationService and run
# there: removes the installation service, which a migrated appliance no longer needs. Its name
# follows the appliance's other services (configuration-service, zvm-service).
set -e
sudo /snap/bin/microk8s kubectl delete deployment installation-service
