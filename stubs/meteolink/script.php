<!-- Stand-in for the weather station's refresh page: a plain file, the query is ignored. -->
<nmea_out>
port_1: $WIMWV,045,R,5.2,M,A*38
port_2: $WIXDR,C,21.4,C,AIRTEMP,P,1.0132,B,BARO*0C
</nmea_out>
