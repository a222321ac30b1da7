<indicator>
name=Custom Indicator
path=Indicators\{INDICATOR_FILE}
apply=0
show_data=1
<inputs>
StrategyID={STRATEGY_ID}
PipeID={INDI_PIPE_ID}
PipeData={INDI_PIPE_DATA}
ScriptName={INDI_SCRIPT_NAME}
{INDICATOR_PARAMETERS}</inputs>
</indicator>
