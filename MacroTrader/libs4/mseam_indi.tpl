<indicator>
name=Custom Indicator
<expert>
name={INDICATOR}
flags=339
window_num=0
<inputs>
StrategyID={STRATEGY_ID}
PipeID={INDI_PIPE_ID}
PipeData={INDI_PIPE_DATA}
ScriptName={INDI_SCRIPT_NAME}
{INDICATOR_PARAMETERS}</inputs>
</expert>
show_data=1
</indicator>
