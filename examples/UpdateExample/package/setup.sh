#!/bin/sh
# Example RUN component: records the setup version on the unit
echo "1.0.0" > /etc/setup.version
