#!/bin/bash
# Builds the local product catalog that ships with the DFU executor stand-in into stubs/DfuExecutor/bin/ProductCatalog:
# for each simulated device's PID the rules.json of its newest firmware and the firmware archive dfu.zip holding it,
# as the service's LocalProductCatalogReader reads them. The service's build copies the catalog to its output folder
# (ProductCatalog) and the executor polyDfu with its supported devices to eDfu. Run from the repository root.
set -e
cd stubs/DfuExecutor
rm -rf bin/ProductCatalog
for rules in ProductCatalog/*/rules.json; do
	folder=bin/$(dirname "$rules")
	mkdir -p "$folder"
	cp "$rules" "$folder/rules.json"
	python3 -c 'import sys, zipfile; zipfile.ZipFile(sys.argv[1], "w").write(sys.argv[2], "rules.json")' "$folder/dfu.zip" "$rules"
done
