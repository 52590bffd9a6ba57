# Placeholder for the Kong Connect app, whose code is not in this project.
"Kong Connect v0.12.3 started in $PSScriptRoot"
